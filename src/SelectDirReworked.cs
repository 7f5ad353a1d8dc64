/*
 * Asks CryptService to let the user pick a directory, using the title and startdir parameters, and
 * reports the chosen path under the key dir.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace GalviNia
{
    class SelectDirReworked : BaseCommandReworked
    {
        readonly JToken requiredParams = new JObject()
        {
            ["title"] = "string",
            ["startdir"] = "string",
        };


        /// <summary>
        /// Holds dir as null until the first Execute; afterwards the key is present only when a
        /// directory was returned.
        /// </summary>
        Dictionary<string, object> output = new Dictionary<string, object> { { "dir", null } };


        protected override JToken GetRequiredParams()
        {
            return requiredParams;
        }

        protected override void Execute(CryptService cryptService, JToken param)
        {
            output.Clear();
            Logout.Write(logType.Debug, "execute command: " + this.GetType().ToString());

            string title = (string)param["title"];
            string startDir = (string)param["startdir"];
            string selectedFilePath = cryptService.SelectDirectory(title, startDir);

            // A null result leaves the dictionary empty, so callers see no dir key instead of a
            // null value.
            if (selectedFilePath != null)
                output.Add("dir", selectedFilePath);
        }

        public override Dictionary<string, object> GetOutput()
        {
            return output;
        }
    }
}
