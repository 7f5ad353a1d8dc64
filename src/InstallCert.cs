/*
 * Handles the certificate installation request. It initializes the crypto provider through
 * CryptService.ProviderInitialize, then passes the base64 certificate, container name, password,
 * store and update flag to CryptService.InstallCertificate. Unlike the listing command, "provider"
 * and "certificate" are required. The other keys default to empty strings, store "my" and false.
 * Success returns an empty dictionary, and errors come out as exceptions.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace GalviNia
{
    /// <summary>
    /// Команда установки сертификата
    /// </summary>
    class InstallCert : BaseCommandReworked
    {
        public override JToken ParamsPattern { get; } = new JObject
        {
            ["provider"] = new JObject
            {
                ["isreload"] = "bool",
                ["type"] = "int",
                ["name"] = "string",
                ["resourceurl"] = "url"
            },
            ["store"] = "string",
            ["certificate"] = "base64",
            ["update_cont"] = "bool",
            ["cont_name"] = "string",
            ["password"] = "string"
        };

        public override Dictionary<string, object> ExecuteWithOutput(CryptService cryptService, JToken param)
        {
            JToken providerInfo = param["provider"];

            if (!IsNull(providerInfo))
            {
                bool isReload = (bool)(IsNull(providerInfo["isreload"]) ? false : providerInfo["isreload"]);

                int providerType = (int)(IsNull(providerInfo["type"]) ? -1 : providerInfo["type"]);
                string resourceurl = (string)(IsNull(providerInfo["resourceurl"]) ? null : providerInfo["resourceurl"]);
                string name = (string)(IsNull(providerInfo["name"]) ? "" : providerInfo["name"]);

                // Values are forwarded as read, including -1 and "" when type or name is missing;
                // there is no fallback to a default provider here.
                cryptService.ProviderInitialize(providerType, name, isReload, resourceurl);
            }
            else
            {
                // Reached only when "provider" is absent or null, so this call always throws.
                IfNullThrowException(providerInfo);
            }

            // Required: an absent or null certificate throws before any installation is attempted.
            var cert  = (string)IfNullThrowException(param["certificate"]);
            var cont  = (string)(IsNull(param["cont_name"]) ? "" : param["cont_name"]);
            var pass  = (string)(IsNull(param["password"]) ? "" : param["password"]);
            // Same default store as CertsFilter.StoreName.
            var store = (string)(IsNull(param["store"]) ? "my" : param["store"]);
            var isUp  = (bool)(IsNull(param["update_cont"]) ? false : param["update_cont"]);

            cryptService.InstallCertificate(cert, cont, pass, store, isUp);

            // Empty result; success is shown only by the absence of an exception.
            var resultParams = new Dictionary<string, object>();

            return resultParams;
        }

        /// <summary>
        /// The messages differ for a missing key and an explicit null; only the latter carries the
        /// JSON path.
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
            if (value == null || value.Type == JTokenType.Null)
                return true;
            else
                return false;
        }
    }
}
