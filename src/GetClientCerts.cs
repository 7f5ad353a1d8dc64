/*
 * Handles the request that lists client certificates. It reads optional provider settings, builds
 * a CertsFilter from the "certsfilter" object and passes both, with the include_body flag, to
 * CryptService.GetClientCerts. A provider is configured and initialized only when the request
 * gives a type or a name; otherwise the default CSP provider is used. Absent and JSON-null keys
 * are treated alike and fall back to defaults, and the result holds the certificate list under
 * "certarray".
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace GalviNia
{
    /// <summary>
    /// Команда получения сертификатов
    /// </summary>
    class GetClientCerts : BaseCommandReworked
    {
        /// <summary>
        /// Maps each accepted parameter to its expected type name; nested objects and one-element
        /// arrays describe the shape of "provider" and "certsfilter".
        /// </summary>
        public override JToken ParamsPattern { get; } = new JObject
        {
            ["provider"] = new JObject
            {
                ["isreload"] = "bool",
                ["type"] = "int",
                ["name"] = "string",
                ["resourceurl"] = "url"
            },
            ["certsfilter"] = new JObject
            {
                ["store"] = "string",
                ["cont_name"] = "string",
                ["valid"] = "bool",
                ["dn"] = new JArray { "string" },
                ["thumbprint"] = "string",
                ["serial"] = "string",
                ["algs"] = new JArray { "string" }
            },
            ["include_body"] = "bool"
        };

        public override Dictionary<string, object> ExecuteWithOutput(CryptService cryptService, JToken param)
        {
            JToken providerInfo = param["provider"];
            JToken filter = param["certsfilter"];
            // The default false is converted implicitly to a JToken so both ternary branches share
            // one type, and the explicit cast then turns either branch into a bool. Every optional
            // key below uses the same pattern.
            bool includeBody = (bool)(IsNull(param["include_body"]) ? false : param["include_body"]);

            CryptographyProvider provider;
            CertsFilter filterInfo;

            if (!IsNull(providerInfo))
            {
                bool isReload = (bool)(IsNull(providerInfo["isreload"]) ? false : providerInfo["isreload"]);

                // -1 stands for "no type given"; together with an empty name it selects the
                // default provider below.
                int providerType = (int)(IsNull(providerInfo["type"]) ? -1 : providerInfo["type"]);
                string resourceurl = (string)(IsNull(providerInfo["resourceurl"]) ? null : providerInfo["resourceurl"]);
                string name = (string)(IsNull(providerInfo["name"]) ? "" : providerInfo["name"]);

                // Either a type or a name is enough: {"type":80} and {"name":"X"} both go through
                // Set.
                if (providerType != -1 || !string.IsNullOrEmpty(name))
                {
                    provider = CryptographyProvider.Set(providerType, name);
                    // Both settings are assigned before Initialize is called.
                    provider.useReloadResource = isReload;
                    provider.ResourceUrl = resourceurl;
                    provider.Initialize();

                }
                else
                {
                    // A provider object with neither type nor name, such as {"isreload":true},
                    // also ends up here, and its isreload and resourceurl values are then ignored.
                    provider = CryptographyProvider.Csp;
                }
            }
            else
            {
                provider = CryptographyProvider.Csp;
            }

            // Created even when no filter is sent, so the service always receives one; with all
            // defaults it accepts every certificate in store "my".
            filterInfo = new CertsFilter();
            if (!IsNull(filter))
            {
                JArray dnList = (JArray)(IsNull(filter["dn"]) ? new JArray() : filter["dn"]);
                JArray algs = (JArray)(IsNull(filter["algs"]) ? new JArray() : filter["algs"]);
                // Missing keys keep the CertsFilter defaults: "" for the text fields, "my" for the
                // store and false for valid.
                string container = (string)(IsNull(filter["cont_name"]) ? filterInfo.ContainerName : filter["cont_name"]);
                string thumbprint = (string)(IsNull(filter["thumbprint"]) ? filterInfo.Thumbprint : filter["thumbprint"]);
                string serial = (string)(IsNull(filter["serial"]) ? filterInfo.SerialNumber : filter["serial"]);
                string store = (string)(IsNull(filter["store"]) ? filterInfo.StoreName : filter["store"]);
                bool valid = (bool)(IsNull(filter["valid"]) ? filterInfo.Valid : filter["valid"]);

                foreach (JToken distName in dnList)
                {
                    // A null or numeric entry, as in "dn":["CN=A",null], fails here, and the
                    // message carries the token's JSON path.
                    if (distName.Type != JTokenType.String)
                        throw new InvalidParameterException("Параметр " + distName.Path + " не является строкой.");
                    
                    filterInfo.DistNameList.Add((string)distName);
                }

                foreach (JToken alg in algs)
                {
                    if (alg.Type != JTokenType.String)
                        throw new InvalidParameterException("Параметр " + alg.Path + " не является строкой.");
                    
                    // Same rule as for dn; entries are kept as given and later compared exactly
                    // with the certificate's key algorithm OID.
                    filterInfo.publicKeyAlgs.Add((string)alg);
                }

                filterInfo.StoreName = store;
                filterInfo.ContainerName = container;
                filterInfo.Thumbprint = thumbprint;
                filterInfo.SerialNumber = serial;
                filterInfo.Valid = valid;
            }

            // The include_body flag is passed through unchanged; the service decides what a
            // certificate entry contains.
            var certList = cryptService.GetClientCerts(provider, filterInfo, includeBody);

            var resultParams = new Dictionary<string, object>
            {
                ["certarray"] = certList
            };

            return resultParams;
        }

        /// <summary>
        /// Throws InvalidParameterException with a generic message for an absent token and with the
        /// token's path for a JSON null; otherwise returns the token unchanged.
        /// </summary>
        private JToken IfNullThrowException(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
                throw new InvalidParameterException("Для функции " + this.GetType().Name + ", " +
                    (value == null ? "не указан один из параметров" : "указан как null параметр:" + value.Path));

            return value;
        }

        private bool IsNull(JToken value)
        {
            // A missing key, for which the indexer gives null, and an explicit JSON null count as
            // the same.
            return value == null || value.Type == JTokenType.Null;
        }
    }
}
