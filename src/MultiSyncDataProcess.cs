/*
 * Reads one JSON parameter object describing a combined data operation (source, preprocess and
 * process flags) and drives a shared CryptService through it. The steps run in a fixed order:
 * parse sourcedata, preprocess and process; initialize the provider if its settings changed; open
 * or reuse a decrypt session and then a sign session; activate user certificates; rebuild the
 * recipient list; and write the session settings back to the service. After that, key-access mode
 * stops, and every other mode either throws with the list of missing sections or calls
 * cryptService.MultiSyncDataProcess. The resulting dictionary is kept in the output field, and
 * GetOutput hands it back after Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;


namespace GalviNia
{
    /// <summary>
    /// Execute sets the output field on each run and GetOutput only reads it back, so GetOutput
    /// reflects the most recent Execute on this instance.
    /// </summary>
    class MultiSyncDataProcess : BaseCommandReworked
    {

        #region Values

        //Метод GetRequiredParams базового класса не вызывается при создании экземпляра (экземпляр кеширутеся), 
        //поэтому внутренняя переменная requiredParams инициализируется конструктором (вызываемым единожды)
        private JToken requiredParams = new JObject
        {
            { "provider", new JObject
                {
                    { "isreload", "bool" },
                    { "type", "int" },
                    { "name", "string"},
                    { "resourceurl", "url"},
                } 
            },
            { "decryptsession", new JObject
                {
                    { "psedir", "string" },
                    { "pass", "string" },
                    { "acname", "string" },
                    { "ca", "string" },
                    { "crl", "string" }
                }
            },
            { "signsession", new JObject
                {
                    { "psedir", "string" },
                    { "pass", "string" },
                    { "acname", "string" },
                    { "ca", "string" },
                    { "crl", "string" }
                }
            },
            { "decryptcert", new JObject
                {
                    { "usercerturi", "uri" },
                }
            },
            { "signcert", new JObject
                {
                    { "usercerturi", "uri" },
                }
            },
            { "recipient", new JArray
                {
                    new JObject
                    {
                        { "caname", "string" },
                        { "ca", "url" }, 
                        { "crl", "url"}, 
                        { "recipientcerturi", "uri" }, 
                    }
                }
            },
            { "sourcedata", new JObject
                {
                    { "text", "string"},
                    { "inbase64", "bool" },
                    { "sourceuri", "uri" },
                    { "targeturi", "uri" },
                    { "targetsignuri", "uri" },
                    { "targetfilename", "string" },
                    { "inarchivefilename", "string" }
                }
            },
            { "preprocess", new JObject
                {
                    { "removesign", "bool" }, 
                    { "usecrypt", "bool" }, 
                    { "usecompress", "bool" },
                    { "compressalg", "string" } 
                    
                }
            },
            { "process", new JObject
                {
                    { "usesign", "bool" }, 
                    { "useseparatesign", "bool" },
                    { "useattrsign", "bool" },
                    { "usecrypt", "bool" }, 
                    { "usecompress", "bool" },
                    { "compressalg", "string" } 
                }
            }
        };

        /// <summary>
        /// Holds the result of the last Execute. It is cleared at the start of every run and
        /// replaced only when processing actually runs, so key-access mode and runs that throw
        /// leave it empty.
        /// </summary>
        private Dictionary<string, object> output = new Dictionary<string, object>();
        #endregion

        /// <summary>
        /// Returns the schema built in the field initializer. Each leaf names the expected type as
        /// a string, and recipient is an array holding one template object.
        /// </summary>
        protected override JToken GetRequiredParams()
        {
            return requiredParams;
        }

        protected override void Execute(CryptService cryptService, JToken param)
        {
            // Cleared first, so a key-access run or a run that throws does not hand back the
            // previous call's result through GetOutput.
            output.Clear();

            // A key missing from param yields a C# null, and a key given as JSON null yields a
            // Null token. IsNull and IfNullThrowException treat both the same way.
            JToken paramDecryptSession = param["decryptsession"];
            JToken paramSignSession = param["signsession"];
            JToken paramSourceData = param["sourcedata"];
            JToken paramPreprocess = param["preprocess"];
            JToken paramProcess = param["process"];
            JToken paramProvider = param["provider"];
            JToken paramRecipient = param["recipient"];
            JToken paramDecryptCert = param["decryptcert"];
            JToken paramSignCert = param["signcert"];



            // Игнорируемые ошибки на обязательных параметрах
            // Проверка обязательных параметров вынесена в метод CheckParams
            List<String> ignoredErrors = new List<string>();

            // Работа со входящими строками без подключения провайдера и открытия сессии
            bool onlyStringConversion =
                IsNull(paramProvider) &&
                IsNull(paramSignSession) &&
                IsNull(paramDecryptSession) &&
                IsNull(paramDecryptCert) &&
                IsNull(paramSignCert) &&
                IsNull(paramRecipient) &&
                !IsNull(paramSourceData) &&
                IsNull(paramPreprocess) &&
                IsNull(paramProcess);

            // Режим проверки прав доступа на ключе (без символов)
            bool onlyCheckCertAccess =
                !IsNull(paramProvider) &&
                !IsNull(paramSignSession) &&
                IsNull(paramDecryptSession) &&
                IsNull(paramDecryptCert) &&
                !IsNull(paramSignCert) &&
                IsNull(paramRecipient) &&
                IsNull(paramSourceData) &&
                IsNull(paramPreprocess) &&
                IsNull(paramProcess);

            // mark for ignore exception
            bool inputIsString = false;
            // enter data
            string inputString = "";
            // workaround for neccessary input uri
            Uri inputUri = null;
            // These stay null when sourcedata is absent, and they are passed to
            // MultiSyncDataProcess as they are.
            Uri targetUri = null;
            Uri targetSignUri = null;

            string targetFileName = null;

            string inArchiveFileName = null;



            // Set input data for source
            if (!IsNull(paramSourceData))
            {
                // sourceuri is the only sourcedata field that must be non-null. targeturi and
                // targetsignuri fall back to defaults below.
                string paramSourceUri = (string)IfNullThrowException(paramSourceData["sourceuri"]);
                string paramTargetUri = (string)paramSourceData["targeturi"];
                string paramTargetSignUri = (string)paramSourceData["targetsignuri"];

                // Fallback chain: an empty targeturi becomes AppPath.Temp, and an empty
                // targetsignuri becomes the resolved targeturi. For example, omitting both sends
                // both outputs to AppPath.Temp.
                paramTargetUri = string.IsNullOrEmpty(paramTargetUri) ? AppPath.Temp : paramTargetUri;
                paramTargetSignUri = string.IsNullOrEmpty(paramTargetSignUri) ? paramTargetUri : paramTargetSignUri;

                // Both names are optional and may stay null when they are passed on.
                targetFileName = (string)paramSourceData["targetfilename"];
                inArchiveFileName = (string)paramSourceData["inarchivefilename"];

                // An empty sourceuri throws with the JSON path in the message. Because the
                // Uri(string) constructor needs an absolute URI, a relative path also fails here.
                inputUri = new Uri(IfEmptyThrowException(paramSourceUri, paramSourceData["sourceuri"].Path));
                targetUri = new Uri(paramTargetUri);
                targetSignUri = new Uri(paramTargetSignUri);

                // source string processing
                if (inputUri.Scheme == "text")
                {
                    // Only for the text scheme are the data taken inline from the text field, and
                    // inbase64 becomes mandatory. Its value is stored in inputIsString. For any
                    // other scheme, inputString stays "" and inputIsString stays false.
                    inputString = (string)IfNullThrowException(paramSourceData["text"]);
                    inputIsString = (bool)IfNullThrowException(paramSourceData["inbase64"]);
                }
            }
            else
                ignoredErrors.Add("sourcedata");

            // Set input data for preprocess
            bool removeSign = false;
            bool preUseCrypt = false;
            bool preUseCompress = false;

            string preCompressAlg = "";
            if (!IsNull(paramPreprocess))
            {
                // All three preprocess flags are mandatory once preprocess is present. The
                // compression algorithm is optional.
                removeSign = (bool)IfNullThrowException(paramPreprocess["removesign"]);
                preUseCrypt = (bool)IfNullThrowException(paramPreprocess["usecrypt"]);
                preUseCompress = (bool)IfNullThrowException(paramPreprocess["usecompress"]);

                // The string fallback converts implicitly to JToken, so the conditional yields a
                // JToken that is then cast back to string. A missing compressalg becomes "".
                preCompressAlg = (string)(!IsNull(paramPreprocess["compressalg"]) ? paramPreprocess["compressalg"] : "");
            }
            else
                ignoredErrors.Add("preprocess");

            // Set input data for process
            bool useSign = false;
            bool useSeparateSign = false;
            bool useAttrSign = false;
            bool useCrypt = false;
            bool useCompress = false;

            string compressAlg = "";

            // If process is absent, every process flag stays false and the section is recorded as
            // missing.
            if (!IsNull(paramProcess))
            {
                // useattrsign is the only optional process flag and defaults to false. The other
                // four must be present.
                if (!IsNull(paramProcess["useattrsign"]))
                {
                    useAttrSign = (bool)paramProcess["useattrsign"];
                }
                useSign = (bool)IfNullThrowException(paramProcess["usesign"]);
                useSeparateSign = (bool)IfNullThrowException(paramProcess["useseparatesign"]);
                useCrypt = (bool)IfNullThrowException(paramProcess["usecrypt"]);
                useCompress = (bool)IfNullThrowException(paramProcess["usecompress"]);


                compressAlg = (string)(!IsNull(paramProcess["compressalg"]) ? paramProcess["compressalg"] : "");
            }
            else
                ignoredErrors.Add("process");

            // Provider fields are all optional, with defaults: isreload false, type -1,
            // resourceurl null, name "". Without a provider section, the absence counts as an
            // error only if the service is not yet initialized and a key operation (removeSign,
            // preUseCrypt, useSign or useCrypt) is requested. Compression alone does not need it.
            if (!IsNull(paramProvider))
            {
                bool isReload = (bool)(!IsNull(paramProvider["isreload"]) ? paramProvider["isreload"] : false);
                int providerType = (int)(!IsNull(paramProvider["type"]) ? paramProvider["type"] : -1);
                string providerResourceUrl = (string)(!IsNull(paramProvider["resourceurl"]) ? paramProvider["resourceurl"] : null);
                string providerName = (string)(!IsNull(paramProvider["name"]) ? paramProvider["name"] : "");

                // Кеширование провайдера
                // Подключаем только в случае отличия или закрытия от настроек поданных на вход
                bool equalProviderData = cryptService.providerResourceUrl == providerResourceUrl &&
                                         cryptService.providerName == providerName &&
                                         providerType == cryptService.providerType;
                Logout.Write(logType.Debug,
                    string.Format("Initialize cache: equalProviderData = {0}, isInitialized = {1}", equalProviderData, cryptService.IsInitialized));
                // The service is reinitialized when its resource URL, name or type differs from
                // the request, or when it is not initialized. isreload is not part of the
                // comparison, so isreload true with otherwise matching settings still skips
                // initialization.
                if (!equalProviderData || !cryptService.IsInitialized)
                    cryptService.Initialize(providerType, providerName, isReload, providerResourceUrl);
                else
                    Logout.Write(logType.Debug, "Skipping Initialization");

            }
            else
                if (!cryptService.IsInitialized && (removeSign || preUseCrypt || useSign || useCrypt))
                    ignoredErrors.Add("provider");

            //Set input data for open decrypt session
            string decPseDir = null;
            // Local copies of the cached session settings. They change as sessions are opened
            // during this call and are written back once the sessions are set.
            string lastUsedPseDir = cryptService.lastPseDir;

            string lastAcName = cryptService.lastAcName;
            string lastCAUrls = cryptService.lastCAUrls;
            string lastCRLUrls = cryptService.lastCRLUrls;
            // A decrypt session is needed when either preprocess or process has usecrypt set.
            if (preUseCrypt || useCrypt)
            {
                if (!IsNull(paramDecryptSession))
                {
                    string pseDir = (string)IfNullThrowException(paramDecryptSession["psedir"]);
                    string passPin = (string)IfNullThrowException(paramDecryptSession["pass"]);
                    string acName = (string)IfNullThrowException(paramDecryptSession["acname"]);
                    string caUrls = (string)IfNullThrowException(paramDecryptSession["ca"]);
                    string crlUrls = (string)IfNullThrowException(paramDecryptSession["crl"]);

                    // The password is compared against validPsePassword. A different PIN alone is
                    // therefore enough to reopen the session.
                    bool equalParams = cryptService.lastPseDir == pseDir &&
                                       cryptService.lastAcName == acName &&
                                       cryptService.lastCAUrls == caUrls &&
                                       cryptService.lastCRLUrls == crlUrls &&
                                       cryptService.validPsePassword == passPin;

                    // A session is reused across requests only when it is still open and psedir,
                    // acname, ca, crl and the password all match those of the open session.
                    if (!cryptService.SessionIsOpened || !equalParams)
                    {
                        // An open session whose settings differ is closed before the new one is
                        // opened.
                        if (cryptService.SessionIsOpened)
                            cryptService.CloseSession();
                        var decCryptEnv = CryptEnvironment.Extract(caUrls, crlUrls, acName);
                        Logout.Write(logType.Debug, "(Session) Open decrypt session");
                        cryptService.OpenSession(pseDir, decCryptEnv, passPin, false);
                        // decPseDir is set only when a session is newly opened here. A reused
                        // session leaves it null, so the sign block below runs its own comparison.
                        decPseDir = pseDir;
                        lastUsedPseDir = pseDir;
                        lastAcName = acName;
                        lastCAUrls = caUrls;
                        lastCRLUrls = crlUrls;
                    }
                    // The decrypt certificate is activated only for preprocess decryption. Process
                    // encryption relies on the recipient list instead.
                    if (preUseCrypt)
                    {
                        if (!IsNull(paramDecryptCert))
                        {
                            string userCertUri = (string)IfNullThrowException(paramDecryptCert["usercerturi"]);
                            Uri decUri = new Uri(IfEmptyThrowException(userCertUri, paramDecryptCert["usercerturi"].Path));
                            // The decrypt certificate is activated with true here, while the sign
                            // certificate further down passes false.
                            cryptService.ActivateUserCertificate(decUri, true);
                        }
                        else
                            ignoredErrors.Add("decryptcert");
                    }
                }
                else
                    ignoredErrors.Add("decryptsession");
            }

            //Set input data for open sign session
            string signPseDir = null;
            // A sign session is needed to remove a signature, to sign, or in key-access mode.
            if (removeSign || useSign || onlyCheckCertAccess)
            {
                if (!IsNull(paramSignSession))
                {
                    string pseDir = (string)IfNullThrowException(paramSignSession["psedir"]);
                    string passPin = (string)IfNullThrowException(paramSignSession["pass"]);
                    string acName = (string)IfNullThrowException(paramSignSession["acname"]);
                    string caUrls = (string)IfNullThrowException(paramSignSession["ca"]);
                    string crlUrls = (string)IfNullThrowException(paramSignSession["crl"]);

                    // When a decrypt session was just opened on the same psedir, session handling
                    // is skipped entirely and that session is used. For example, if both sections
                    // use psedir "A", only one OpenSession call happens.
                    if (decPseDir != pseDir)
                    {
                        // Compared against the local lastXxx copies, not the cryptService fields,
                        // and the password of the open session. A decrypt session opened earlier
                        // in this same call has already updated these copies and that password.
                        bool equalParams = lastUsedPseDir == pseDir &&
                                       lastAcName == acName &&
                                       lastCAUrls == caUrls &&
                                       lastCRLUrls == crlUrls &&
                                       cryptService.validPsePassword == passPin;
                        Logout.Write(logType.Debug, string.Format("Session cache: isEqualParams = {0}, isOpened = {1}, checkCertAccess = {2}", equalParams, cryptService.SessionIsOpened, onlyCheckCertAccess));
                        // In key-access mode an already open session is not closed before
                        // OpenSession is called, and the last argument passed is false instead of
                        // true.
                        if (!cryptService.SessionIsOpened || !equalParams)
                        {
                            // Закрываем сессию в случае получения прав доступа
                            if (cryptService.SessionIsOpened && !onlyCheckCertAccess)
                                cryptService.CloseSession();
                            var signCryptEnv = CryptEnvironment.Extract(caUrls, crlUrls, acName);
                            Logout.Write(logType.Debug, "(Session) Open sign session");
                            cryptService.OpenSession(pseDir, signCryptEnv, passPin, !onlyCheckCertAccess);
                            lastUsedPseDir = pseDir;
                            lastAcName = acName;
                            lastCAUrls = caUrls;
                            lastCRLUrls = crlUrls;
                        }
                    }
                    // The sign certificate is activated only when useSign is true. removeSign and
                    // key-access mode leave it untouched, even though key-access mode requires the
                    // signcert section to be present.
                    if (useSign)
                    {
                        if (!IsNull(paramSignCert))
                        {
                            string userCertUri = (string)IfNullThrowException(paramSignCert["usercerturi"]);
                            Uri signUri = new Uri(IfEmptyThrowException(userCertUri, paramSignCert["usercerturi"].Path));
                            cryptService.ActivateUserCertificate(signUri, false);
                        }
                        else
                            ignoredErrors.Add("signcert");
                    }
                }
                else
                    ignoredErrors.Add("signsession");
            }

            // Recipients are read only for process encryption. Preprocess encryption does not use
            // them.
            if (useCrypt)
            {
                // Получателей пересоздаем каждый раз. Не рассчитанно на кеширование
                if (!IsNull(paramRecipient))
                {
                    // The recipient list is emptied and rebuilt from the request on every call
                    // that encrypts.
                    cryptService.ClearRecipientEnvironment();

                    // Every array element needs caname, recipientcerturi, ca and crl. An empty
                    // array leaves the recipient list empty without recording an error.
                    foreach (var recipient in paramRecipient)
                    {
                        string environmentName = (string)IfNullThrowException(recipient["caname"]);
                        string recipientCertUri = (string)IfNullThrowException(recipient["recipientcerturi"]);
                        string caUrls = (string)IfNullThrowException(recipient["ca"]);
                        string crlUrls = (string)IfNullThrowException(recipient["crl"]);

                        CryptEnvironment cryptEnv = CryptEnvironment.Extract(caUrls, crlUrls, environmentName);

                        cryptService.AddRecipientEnvironment(cryptEnv, new Uri(recipientCertUri));
                    }
                }
                else
                    ignoredErrors.Add("recipient");
            }
            // флаг режима проверки прав доступа на ключе выставляется раньше

            // The settings of the sessions opened above are written back before anything else
            // can throw, in key-access mode too, so the cache always describes the open session.
            cryptService.lastPseDir = lastUsedPseDir;
            // The write-back happens before the missing-section check. A call that later throws
            // still leaves the service describing any session opened during this call.
            cryptService.lastAcName = lastAcName;
            cryptService.lastCAUrls = lastCAUrls;
            cryptService.lastCRLUrls = lastCRLUrls;

            // Key-access mode ends here: no processing runs, and output stays empty.
            if (onlyCheckCertAccess)
            {

            }
            else
            {
                // Если в процессе выставления переменных произошел пропуск обязательных к выставлению, 
                // возбуждается исключение с перечнем пропущенных обязательных переменных
                // Исключение вызывается здесь по причине - всегда сначала устанавливаются все обязательные переменные, 
                // потом проверяется соответствие операции и установленных переменных
                if (ignoredErrors.Count > 0 && !onlyStringConversion)
                {
                    // ignoredErrors fills in step order: sourcedata, preprocess, process,
                    // provider, decrypt items, sign items, recipient. Because an absent
                    // sourcedata, preprocess or process is always recorded, every call outside the
                    // two special modes must include all three. For example, provider plus
                    // sourcedata plus a process with usesign true, but no preprocess and no
                    // signsession, lists preprocess and signsession. The exception is skipped only
                    // when sourcedata is the sole section given.
                    String ignoredErrorsParams = "Не заданны следующие параметры, необходимые для выполнения операции: " + Environment.NewLine;
                    foreach (String ignoredParam in ignoredErrors)
                    {
                        ignoredErrorsParams += "- " + ignoredParam + Environment.NewLine;
                    }

                    // Provider initialization and session opening have already happened by the
                    // time this is thrown.
                    throw new CryptographyServiceException(ignoredErrorsParams);
                }




                // The dictionary returned by the service becomes output and replaces the cleared
                // one.
                output = cryptService.MultiSyncDataProcess(removeSign, preUseCrypt, preUseCompress, preCompressAlg, inputString, inputIsString, inputUri, targetUri, targetSignUri, 
                                                            targetFileName, inArchiveFileName, useSign, useSeparateSign, useAttrSign, useCrypt, useCompress, compressAlg);
            }

        }

        /// <summary>
        /// Если значение не установлено бросает исключение, иначе возвращает значение
        /// </summary>
        /// <param name="value">Значение</value>
        /// <param name="paramName">Имя парамера для сообщения об ошибке</paramName>
        /// <returns>Указанное значение</returns>
        private string IfEmptyThrowException(string value, string paramName)
        {
            // Only the exact empty string is rejected, and null passes through. Callers here check
            // for null first with IfNullThrowException.
            if (value == string.Empty)
                throw new InvalidParameterException(
                        string.Format("Для функции {0}, значение параметра [{1}] не может быть пустым.", GetType().Name, paramName));
            return value;
        }

        /// <summary>
        /// Если значение не установлено бросает исключение, иначе возвращает значение
        /// </summary>
        /// <param name="value">Значение</value>
        /// <returns>Указанное значение</returns>
        private JToken IfNullThrowException(JToken value)
        {
            // Both a missing key and a JSON null are rejected. The path in the message is empty
            // when there is no token to read it from, and the message names the concrete command
            // class.
            if (value == null || value.Type == JTokenType.Null)
                throw new InvalidParameterException(
                        string.Format("Для функции {0}, указан как null параметр: {1}", GetType().Name, value != null ? value.Path : string.Empty));
            return value;
        }

        /// <summary>
        /// Проверяет параметр на null
        /// </summary>
        /// <param name="value">Значение</value>
        /// <returns>Указанное значение</returns>
        private bool IsNull(JToken value)
        {
            // Uses the same test as IfNullThrowException, but returns a flag instead of throwing.
            if (value == null || value.Type == JTokenType.Null)
                return true;
            return false;
        }

        public override Dictionary<string, Object> GetOutput()
        {
            // Returns the field itself, which is empty until a processing run succeeds.
            return output;
        }
    }

}
