using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GalviNia
{
    /// <summary>
    /// A command of the host. ExecuteCommand checks the input against the command's parameter
    /// pattern, then runs it; GetOutput gives the result. Commands of the older form give their
    /// pattern as ParamsPattern and return their result from ExecuteWithOutput.
    /// </summary>
    abstract class BaseCommandReworked
    {
        private Dictionary<string, object> result = new Dictionary<string, object>();

        public virtual JToken ParamsPattern { get; } = new JObject();

        protected virtual JToken GetRequiredParams()
        {
            return ParamsPattern;
        }

        protected virtual void Execute(CryptService cryptService, JToken param)
        {
            result = ExecuteWithOutput(cryptService, param);
        }

        public virtual Dictionary<string, object> ExecuteWithOutput(CryptService cryptService, JToken param)
        {
            return new Dictionary<string, object>();
        }

        public virtual Dictionary<string, object> GetOutput()
        {
            return result;
        }

        public void ExecuteCommand(CryptService cryptService, string cmdid, JToken input)
        {
            Logout.Write(logType.Debug, "Command " + GetType().Name + ", cmdid = " + cmdid);
            CheckParams(GetRequiredParams(), input);
            Execute(cryptService, input);
        }

        /// <summary>
        /// A value that is present and not null must have the pattern's JSON type, objects and
        /// arrays recursively (an array's pattern is its first item); absent keys pass, each
        /// command checks those itself.
        /// </summary>
        private void CheckParams(JToken pattern, JToken value)
        {
            if (pattern == null || value == null || value.Type == JTokenType.Null)
            {
                return;
            }

            JTokenType expected;
            string typeName = pattern.Type == JTokenType.String ? (string)pattern : pattern.Type.ToString();
            switch (typeName)
            {
                case "Object": expected = JTokenType.Object; break;
                case "Array": case "array": expected = JTokenType.Array; break;
                case "int": expected = JTokenType.Integer; break;
                case "bool": expected = JTokenType.Boolean; break;
                default: expected = JTokenType.String; break;
            }

            if (value.Type != expected)
            {
                throw new InvalidParameterException("Для функции " + GetType().Name + ", параметр [" + value.Path + "] должен иметь тип " + typeName + ".");
            }

            if (pattern is JObject patternObject)
            {
                foreach (var property in patternObject.Properties())
                {
                    CheckParams(property.Value, value[property.Name]);
                }
            }
            else if (pattern is JArray patternArray && patternArray.Count > 0)
            {
                foreach (var item in value)
                {
                    CheckParams(patternArray[0], item);
                }
            }
        }
    }
}
