/*
 * Reads a list of OID strings from the request, asks CspCryptography for the matching providers
 * and stores them under "csparray" in the output dictionary. Each entry carries the provider type
 * as "id", its name and the long names of its algorithms as "alg". GetOutput hands back the same
 * dictionary that Execute fills.
 */
using CERTENROLLLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace GalviNia
{
    class GetProviderList : BaseCommandReworked
    {
        private JToken requiredParams = new JObject
        {
            ["oids"] = "array"
        };

        private Dictionary<String, Object> output = new Dictionary<string, object>();
        public GetProviderList()
        {
        }

        protected override JToken GetRequiredParams()
        {
            return requiredParams;
        }

        protected override void Execute(CryptService cryptService, JToken param)
        {
            // Dictionary.Add throws on a duplicate key, so a second run on this instance would
            // fail on "csparray" without this reset.
            output.Clear();
            JArray jsonCspArray = new JArray();

            List<String> oids = new List<String>();
            // The cast throws if "oids" holds anything but a JSON array.
            JArray jsonOids = (JArray)param["oids"];
            foreach (JToken oid in jsonOids)
            {
                String asStringOid = (String)oid;
                oids.Add(asStringOid);
            }

            List<CCspInformation> cspList = CspCryptography.GetCspList(oids);
            foreach (CCspInformation cspInfo in cspList)
            {
                Dictionary<String, Object> jsonCspObj = new Dictionary<String, Object>();
                jsonCspObj.Add("id", cspInfo.Type);
                jsonCspObj.Add("name", cspInfo.Name);
                JArray jsonCspAlgorithms = new JArray();
                for (int j = 0; j < cspInfo.CspAlgorithms.Count; j++)
                {
                    ICspAlgorithm cspAlg = cspInfo.CspAlgorithms[j];
                    jsonCspAlgorithms.Add(cspAlg.LongName);
                }
                jsonCspObj.Add("alg", jsonCspAlgorithms);
                // Each entry becomes, say, {"id": 1, "name": "...", "alg": ["..."]}.
                jsonCspArray.Add(JObject.FromObject(jsonCspObj));
            }

            output.Add("csparray", jsonCspArray);
        }

        public override Dictionary<string, object> GetOutput()
        {
            return output;
        }
    }
}
