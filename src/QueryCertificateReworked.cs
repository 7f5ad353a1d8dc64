/*
 * Builds a certificate request from a JSON command. Execute first makes sure the shared
 * CryptService holds the requested provider, reinitializing it only when the provider settings
 * differ or it was never initialized. It then copies the querydata name fields into a
 * CryptoLibraryDistinguishedInfo and hands it, with psedir, pass, qualifiedcert and
 * subjectsigntool, to CryptService.QueryCertificate. The dictionary returned there is what
 * GetOutput later gives back.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace GalviNia
{
    class QueryCertificateReworked : BaseCommandReworked
    {

        /// <summary>
        /// Expected parameter names mapped to type labels, nested like the incoming JSON as a
        /// provider object and a querydata object; GetRequiredParams returns it as-is.
        /// </summary>
        JToken requiredParams = new JObject()
        {
            ["provider"] = new JObject()
            {
                ["isreload"] = "bool",
                ["type"] = "int",
                ["name"] = "string",
                ["resourceurl"] = "url"
            },
            ["querydata"] = new JObject()
            {
                ["subjectsigntool"] = "string", ["qualifiedcert"] = "bool",
                ["psedir"] = "string", ["pass"] = "string",

                ["commonname"] = "string", ["surname"] = "string",
                ["givenname"] = "string", ["email"] = "email",
                ["snils"] = "string", ["inn"] = "string",
                ["country"] = "string", ["kpfss"] = "string",
                ["rnsfss"] = "string", ["stateorprovince"] = "string",
                ["location"] = "string", ["street"] = "string",
                ["orgtype"] = "string", ["orgunit"] = "string",
                ["title"] = "string", ["ogrn"] = "string", ["ogrnip"] = "string",

            }

        };

        /// <summary>
        /// Empty until Execute replaces it with the dictionary from QueryCertificate; an exception
        /// earlier in Execute leaves the previous value in place.
        /// </summary>
        Dictionary<string, object> output = new Dictionary<string, object>();

        protected override JToken GetRequiredParams()
        {
            return requiredParams;
        }

        protected override void Execute(CryptService cryptService, JToken param)
        {

            JToken providerParams = param["provider"];
            JToken querydata = param["querydata"];


            if (!IsNull(providerParams))
            {
                // Each absent or JSON-null provider field falls back to a default: isreload false,
                // type -1, resourceurl null, name an empty string.
                bool isreload = (bool)(!IsNull(providerParams["isreload"]) ? providerParams["isreload"] : false);
                int type = (int)(!IsNull(providerParams["type"]) ? providerParams["type"] : -1);
                string resourceurl = (string)(!IsNull(providerParams["resourceurl"]) ? providerParams["resourceurl"] : null);
                string name = (string)(!IsNull(providerParams["name"]) ? providerParams["name"] : "");

                // isreload is not compared, so a request naming the already loaded url, name and
                // type with isreload true does not reinitialize an initialized service.
                bool equalProviderData = cryptService.providerResourceUrl == resourceurl && cryptService.providerName == name && type == cryptService.providerType;

                Logout.Write(logType.Debug, $"Initialize cache: equalProviderData = {equalProviderData}, isInitialized = {cryptService.IsInitialized}");

                if (!equalProviderData || cryptService.IsInitialized == false)
                    cryptService.Initialize(type, name,
                                            isreload,
                                            resourceurl);
            }
            else
            {
                // Если провайдер не указан, то смотрим помню ли я провайдер
                if (!cryptService.IsInitialized)
                    NullParamException("provider", "State Initialize");
            }



            #region Обработать querydata
            if (IsNull(querydata))
            {
                throw new CryptographyServiceException("Не указанны персональные данные для сертификата");
            }

            var distInfo = new CryptoLibraryDistinguishedInfo();

            // The name fields are all optional: a missing key yields a null string rather than an
            // exception.
            distInfo.CommonName = (string)querydata["commonname"];

            distInfo.Surname = (string)querydata["surname"];
            distInfo.GivenName = (string)querydata["givenname"];
            distInfo.EmailAddress = (string)querydata["email"];



            distInfo.SNILS = (string)querydata["snils"];
            distInfo.INN = (string)querydata["inn"];
            distInfo.KPFSS = (string)querydata["kpfss"];
            distInfo.RNSFSS = (string)querydata["rnsfss"];

            distInfo.Country = (string)querydata["country"];
            distInfo.StateOrProvince = (string)querydata["stateorprovince"];
            distInfo.Locality = (string)querydata["location"];
            distInfo.Street = (string)querydata["street"];





            // The orgtype key feeds Organization, just as location feeds Locality above.
            distInfo.Organization = (string)querydata["orgtype"];
            distInfo.OrganizationalUnit = (string)querydata["orgunit"];
            distInfo.Title = (string)querydata["title"];

            distInfo.OGRN = (string)querydata["ogrn"];
            distInfo.OGRNIP = (string)querydata["ogrnip"];



            // These three are checked only after distInfo is filled, and a missing one aborts
            // before QueryCertificate runs; subjectsigntool alone may be absent and is then passed
            // as null.
            bool qualifiedcert = (bool)IfNullThrowException(querydata["qualifiedcert"]);
            string psedir = (string)IfNullThrowException(querydata["psedir"]);
            string pass = (string)IfNullThrowException(querydata["pass"]);
            string subjectsigntool = (string)(!IsNull(querydata["subjectsigntool"]) ? querydata["subjectsigntool"] : null);


            output = cryptService.QueryCertificate(psedir, pass, distInfo, qualifiedcert, subjectsigntool);

            #endregion

        }

        /// <summary>
        /// Always throws InvalidParameterException, so the bool is never returned; it is called
        /// here as a statement.
        /// </summary>
        public bool NullParamException(string parameterName, string postMessage = "")
        {
            throw new InvalidParameterException("Для функции " + this.GetType().Name + ", не указан или указан, как null параметр: [" + parameterName + "]. " + postMessage);
        }

        JToken IfNullThrowException(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                // For a missing key value is null, so the message ends with an empty path; for an
                // explicit JSON null it shows the token path, such as querydata.pass.
                throw new InvalidParameterException("Для функции " + this.GetType().Name + ", указан как null параметр: " + value?.Path);
            }
            return value;
        }

        bool IsNull(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
                return true;
            else
                return false;
        }


        /// <summary>
        /// Returns the dictionary from the last completed QueryCertificate call, or an empty one
        /// before that.
        /// </summary>
        public override Dictionary<string, object> GetOutput()
        {
            return output;
        }
    }
}
