/*
 * Wraps a CertEnroll cryptographic service provider and the .NET CMS classes to choose a provider,
 * open or create a key container, build a PKCS#10 certificate request, install the issued
 * certificate, and sign, verify, unsign, encrypt and decrypt files. The constructor keeps a
 * provider only when exactly one installed provider matches the given type and name. AddPrivateKey
 * does nothing without that provider, and NewPSEKeysGeneration needs the key that AddPrivateKey
 * opened or created. A typical order is construct, AddPrivateKey, NewPSEKeysGeneration, then
 * InstallResponse or CheckCertAndPrivateKeyMatch once the certificate file arrives. Signing and
 * certificate lookups work on the current user's store, matched by the serial number read from a
 * certificate file, and AddCertificate fills the collection used by the two-path Decrypt overload.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;
using X509Enrollment = CERTENROLLLib.CX509Enrollment;
using X509KeyUsageFlags = CERTENROLLLib.X509KeyUsageFlags;


namespace GalviNia
{
    /// <summary>
    /// Holds three pieces of state: the selected provider (cspInfo), the current key (privateKey)
    /// and the certificates gathered for decryption (userCertCollection); Finalizate and
    /// ClearPrivateKey reset them.
    /// </summary>
    internal class CspCryptography
    {
        /// <summary>
        /// Guarded access to the selected provider: reading it before a provider was chosen throws
        /// instead of returning null, so code that uses CspInfo.Name or CspInfo.Type fails with a
        /// clear message.
        /// </summary>
        private CCspInformation CspInfo
        {
            get
            {
                if (cspInfo == null)
                    throw new CryptographyException("Провайдер должен быть инициализирован.", null);

                return cspInfo;
            }

            set { cspInfo = value; }
        }

        /// <summary>
        /// Guarded access to the current key: the getter throws when no key was opened or created,
        /// which is how NewPSEKeysGeneration enforces that AddPrivateKey ran first.
        /// </summary>
        private CX509PrivateKey PrivateKey
        {
            get
            {
                if (privateKey == null)
                    throw new CspCryptographyException("Для выполнения операции не задан приватный ключ.");                

                return privateKey;
            }
            set
            {
                // The previous key is closed before the new one is stored, so replacing a key
                // never leaves the old container handle open.
                ClearPrivateKey();
                privateKey = value;
            }
        }

        /// <summary>
        /// Null means no provider was chosen; IsInitialized reads this field directly so it can
        /// report that without tripping the throwing getter.
        /// </summary>
        private CCspInformation cspInfo = null;
        private CspParameters gCspParams { get; set; } = null;
        private CX509PrivateKey privateKey = null;
        /// <summary>
        /// Filled by AddCertificate and emptied by ClearCertificates or Finalizate; the Decrypt
        /// overload without a collection passes it on, and when it is empty decryption falls back
        /// to the platform's own certificate lookup.
        /// </summary>
        private X509Certificate2Collection userCertCollection = new X509Certificate2Collection();

        /// <summary>
        /// True only after the constructor found exactly one matching provider, and false again
        /// after Finalizate.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return cspInfo != null;
            }
        }


        /// <summary>
        /// Defaults of an empty name and type -1 stay in place when no single provider was
        /// selected; Sign reads Type from here to decide how the signer is identified.
        /// </summary>
        public ProviderInfo ProviderInfo { get; private set; } = new ProviderInfo()
        {
            Name = "",
            Type = -1,
            PublicKeyAlgs = new List<string>()
        };


        /// <summary>
        /// Конструктор для инициализации провадера - поиск по названию (необязательным) и типу.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        public CspCryptography(int type, string name)
        {
            // Filters all installed providers by type (skipped when -1) and by exact name (skipped
            // when empty); only a single match is accepted, while zero or several matches just log
            // and leave the object uninitialized rather than throwing.
            try
            {
                // Type -1 with an empty name means no provider was requested, so the provider list
                // is never read.
                if (type == -1 && string.IsNullOrEmpty(name))
                {
                    Logout.Write(logType.Info, "Провайдер не указан.");
                }
                else
                {
                    var corrCsp = new List<CCspInformation>();

                    var cspList = GetCspList();


                    foreach (var csp in cspList)
                    {
                        // Both conditions must pass; for example type 75 with an empty name keeps
                        // every provider of type 75, and the count decides below whether that is
                        // usable.
                        if (type != -1 && (int)csp.Type != type)
                            continue;

                        if (!string.IsNullOrEmpty(name) && name != csp.Name)
                            continue;

                        corrCsp.Add(csp);
                    }

                    Logout.Write(logType.Debug, $"Csp {corrCsp.Count}/{cspList.Count} - valid");

                    // Zero or several matches fall out of this if/else to the log line after it
                    // and end with no provider chosen; only the single-match branch returns early.
                    if (corrCsp.Count == 0)
                    {
                        Logout.Write(logType.Info, "Не удалось найти провайдера с указанными параметрами.");
                    }
                    else if (corrCsp.Count > 1)
                    {
                        // Listing each candidate's type and name gives the caller the values
                        // needed to repeat the call with an exact name.
                        Logout.Write(logType.Info, "Не явно указан криптопровайдер. Подходящие провайдеры: ");

                        foreach (var csp in corrCsp)
                        {
                            Logout.Write(logType.Info, $"- [{(int)csp.Type}] {csp.Name}");
                        }
                    }
                    else
                    {
                        var csp = corrCsp[0];

                        Logout.Write(logType.Debug, $"Csp Type: {(int)csp.Type}");
                        Logout.Write(logType.Debug, $"Csp Name: {csp.Name}");

                        // ProviderInfo is replaced as a whole, so the defaults set on the property
                        // are gone once a provider is chosen.
                        ProviderInfo = new ProviderInfo()
                        {
                            Name = csp.Name,
                            Type = (int)csp.Type
                        };

                        foreach (ICspAlgorithm al in csp.CspAlgorithms)
                        {
                            // Only the first OID of each algorithm (index 0) is read, and
                            // algorithms that report no OID yield null here and are skipped.
                            var oid = al.GetAlgorithmOid(0, AlgorithmFlags.AlgorithmFlagsNone)?.Value;

                            // The operations value must equal the signature flag exactly, so an
                            // algorithm that reports signature together with other operations is
                            // not added to PublicKeyAlgs.
                            if (!string.IsNullOrEmpty(oid) && al.Operations == AlgorithmOperationFlags.XCN_NCRYPT_SIGNATURE_OPERATION)
                            {
                                ProviderInfo.PublicKeyAlgs.Add(oid);
                            }                            
                        }

                        // Storing the provider is the step that makes IsInitialized true.
                        CspInfo = csp;

                        return;
                    }
                }

                // Reached for no request, no match or several matches; in this mode AddPrivateKey
                // skips its work and operations rely on certificates from the store.
                Logout.Write(logType.Info, "Режим работы: ввод пароля через окно csp, автоматическое определение провайдера по приватному сертификату из хранилища.");
                CspInfo = null;
                return;
            }
            catch (Exception ex)
            {
                // Provider enumeration failures are mapped through IdentifyException, so a caller
                // sees the same exception types as from the other operations.
                throw IdentifyException("Не удалось инициализировать CSP. ", ex);
            }            
        }

        /// <summary>
        /// Проинициализировать провайдера. Если название провайдера пустое, то найдет первого с указанным типом.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static CspCryptography InitializeCsp(int type, string name)
        {
            // Adds entry and exit log lines around the constructor; an uninitialized result is
            // returned as is, so callers should check IsInitialized.
            Logout.Write(logType.Info, "--> InitializeCsp");
            CspCryptography csp = new CspCryptography(type, name);
            Logout.Write(logType.Info, "<-- InitializeCsp");

            return csp;
        }

        /// <summary>
        /// Resets every piece of state: the key is closed first, then certificates, provider info
        /// and the provider are dropped, after which IsInitialized is false.
        /// </summary>
        public void Finalizate()
        {
            ClearPrivateKey();
            userCertCollection.Clear();
            gCspParams = null;
            ProviderInfo = null;
            CspInfo = null;
        }

        /// <summary>
        /// Although marked as flags, AddPrivateKey compares with ==, so only Open or Create alone
        /// selects a branch; a combined value opens and creates nothing and returns without error.
        /// </summary>
        [Flags]
        public enum AddPrivateKeyParams
        {
            Open = 1,
            Create = 2
        }

        /// <summary>
        /// Завести приватный ключ.
        /// </summary>        
        /// <param name="flags">Способ генерации/получения ключа</param>
        /// <param name="containerName">Имя контейнера с приватным ключом</param>
        /// <returns></returns>
        public void AddPrivateKey(AddPrivateKeyParams flags, string containerName = null, string password = null)
        {
            // Without a provider there is nothing to bind a key container to, so the call returns
            // quietly instead of throwing.
            if (!IsInitialized)
            {
                Logout.Write(logType.Info, "AddPrivateKey > Skip ");
                return;
            }

            try
            {
                Logout.Write(logType.Info, "--> AddPrivateKey");

                // Если имя контейнера не задано - поискать в настройках
                string containerNameToUse = string.IsNullOrEmpty(containerName) ? gCspParams?.KeyContainerName : containerName;
                SecureString securePwd = new SecureString();



                // With no explicit container name a new one is built from the current local time
                // in day-month-year-hour:minute:second form, so two calls within the same second
                // produce the same name.
                if (string.IsNullOrEmpty(containerNameToUse))
                {
                    // Если имя контейнера не задано - сгенерировать
                    containerNameToUse = "CSP_KEY-" + DateTime.Now.ToString("dd-MM-yyyy-HH:mm:ss");
                }

                Logout.Write(logType.Debug, $"Flags: {flags.ToString()}");
                Logout.Write(logType.Debug, $"Container name: {containerNameToUse}");

                // The key is built for the chosen provider in the current user's context, marked
                // exportable and of key-exchange type; Silent starts true so the existence check
                // below does not pop up provider dialogs.
                CX509PrivateKey tempPrivateKey = new CX509PrivateKey()
                {
                    ProviderName = CspInfo.Name,
                    ProviderType = CspInfo.Type,
                    ContainerName = containerNameToUse,

                    KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE,
                    MachineContext = false,

                    ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG,

                    Silent = true
                };

                // A null password leaves the PIN unset, so the provider may ask for it itself; an
                // empty string is still applied as a PIN.
                if (password != null)
                {
                    Logout.Write(logType.Debug, $"Password: {new string('*', password.Length)}");

                    try
                    {
                        // A failure to set the PIN is only logged, and the open or verify that
                        // follows reports whether the key is usable.
                        tempPrivateKey.Pin = password;
                    }
                    catch (Exception ex)
                    {
                        Logout.Write(logType.Warn, ex.ToString());
                    }

                    foreach (var symb in password)
                        securePwd.AppendChar(symb);                    
                }

                // Opened with or without a password; a missing container or a wrong PIN fails here.
                if (flags == AddPrivateKeyParams.Open)
                {
                    // Verify before Open makes a missing container or wrong PIN fail silently with
                    // an exception; that exception goes to the catch below and becomes the
                    // open-failure message.
                    tempPrivateKey.Verify(X509PrivateKeyVerify.VerifySilent);
                    Logout.Write(logType.Debug, "Open Private key...");
                    tempPrivateKey.Open();

                    // Assigning through the property closes any key held before.
                    PrivateKey = tempPrivateKey;
                }

                // For Create the same Verify call is used the other way round: success means the
                // container already exists and creation is refused.
                if (flags == AddPrivateKeyParams.Create)
                {
                    // Если приватный ключ генерируется, то проверить существует ли уже такой контейнер
                    bool alreadyExists = false;
                    // A failed Verify here is the expected outcome for a new container, so the
                    // exception is logged at debug level and discarded.
                    try
                    {
                        tempPrivateKey.Verify(X509PrivateKeyVerify.VerifySilent);
                        alreadyExists = true;
                    }
                    catch (Exception ex)
                    {
                        Logout.Write(logType.Debug, "(Private key) Verify - FAILED. " + ex.ToString());
                    }

                    if (alreadyExists)
                    {
                        // This exception reaches the outer catch, where IdentifyException returns
                        // a CspCryptographyException unchanged unless its text matches one of the
                        // provider messages.
                        throw new CspCryptographyException("Указанный контейнер уже существует.");
                    }

                    
                    // Silent is turned off only for creation, so the provider may show its own
                    // dialogs, for example to collect entropy or a new PIN.
                    tempPrivateKey.Silent = false;

                    Logout.Write(logType.Debug, "Create new Private key...");
                    tempPrivateKey.Create();

                    PrivateKey = tempPrivateKey;

                    // The name is logged after Create because the value the key reports may differ
                    // from the requested one.
                    Logout.Write(logType.Debug, $"container name (after create): {tempPrivateKey.ContainerName}");                    
                }
                

                Logout.Write(logType.Info, "<-- AddPrivateKey");
            }
            catch (Exception ex)
            {
                // The catch chooses its message from the same flag test as the branches; the third
                // message applies only when an exception arose under a flag value that matched
                // neither branch.
                if (flags == AddPrivateKeyParams.Create)
                {
                    throw IdentifyException("Не удалось создать приватный ключ. ", ex);
                }
                else if (flags == AddPrivateKeyParams.Open)
                {
                    throw IdentifyException("Не удалось получить приватный ключ. ", ex);
                }
                else
                {
                    throw IdentifyException("Не верный флаг операции в функции AddPrivateKey", ex);
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly: a key that is null or not opened is just dropped, and an opened
        /// one is closed first.
        /// </summary>
        public void ClearPrivateKey()
        {
            Logout.Write(logType.Info, "--> ClearPrivateKey");
            if (privateKey != null && privateKey.Opened)
            {
                PrivateKey.Close();
            }
            privateKey = null;
            Logout.Write(logType.Info, "<-- ClearPrivateKey");
        }

        /// <summary>
        /// Throws the same exception type and message as the CspInfo getter, for callers that want
        /// to check before touching the provider.
        /// </summary>
        private void CheckInitialized()
        {
            if (!IsInitialized)
                throw new CryptographyException("Провайдер должен быть инициализирован.", null);
        }

        /// <summary>
        /// Builds a PKCS#10 request from the current key and the subject fields, adds key-usage,
        /// enhanced key-usage and optionally a signing-tool extension, and returns it in PEM form;
        /// the PEM text is also written to reqOutFilePath when one is given.
        /// </summary>
        public string NewPSEKeysGeneration(CryptoLibraryDistinguishedInfo info, string reqOutFilePath, bool isQualifiedCert, string subjectSignTool)
        {
            Logout.Write(logType.Info, "--> NewPSEKeysGeneration");

            string cerReqString = "";

            try
            {
                Logout.Write(logType.Debug, $"Out file path: {reqOutFilePath}");
                Logout.Write(logType.Debug, $"Is qualified cert: {isQualifiedCert.ToString()}");

                IX509CertificateRequestPkcs10 certRequest = new CX509CertificateRequestPkcs10();                

                // Reading PrivateKey here throws when AddPrivateKey has not set a key, and that
                // exception leaves through the catch below.
                certRequest.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser, PrivateKey, "");

                string dn = "";

                // Maps each subject attribute name or OID to its value; empty or null values are
                // skipped when the name string is built.
                var sdn = new Dictionary<string, string>
                {
                    { "STREET", info.Street },
                    { "E", info.EmailAddress },
                    { "L", info.Locality },
                    { "S", info.StateOrProvince },
                    { "C", info.Country },
                    { "T", info.Title },
                    { "G", info.GivenName },
                    { "SN", info.Surname },
                    { "CN", info.CommonName },
                    { "1.2.643.100.3", info.SNILS },
                    { "1.2.643.100.1", info.OGRN },
                    { "1.2.643.3.131.1.1", info.INN },
                    { "1.2.643.100.5", info.OGRNIP },
                    { "OU", info.OrganizationalUnit },
                    { "O", info.Organization }
                };

                foreach (var v in sdn.Keys)
                {
                    string val = sdn[v];
                    if (!string.IsNullOrEmpty(val))
                    {
                        // Each value is quoted and inner quotes are doubled; for example an
                        // organization a"b becomes O="a""b", and every kept pair is followed by a
                        // comma.
                        dn += v + "=\"" + val.Replace("\"", "\"\"") + "\"";
                        dn += ",";
                    }
                }

                // An empty string here means every field was empty, and a request without a
                // subject is refused.
                if (dn.Length == 0)
                {
                    throw new CspCryptographyException("Для сертификата не указана информация о субъекте.");
                }

                // Remove trailing ','
                dn = dn.Substring(0, dn.Length - 1);

                CX500DistinguishedName dnObj = new CX500DistinguishedName();                
                // The comma-separated string is parsed by CertEnroll; a value that does not fit
                // its attribute makes Encode throw, which surfaces as the request-creation
                // failure.
                dnObj.Encode(dn, X500NameFlags.XCN_CERT_NAME_STR_NONE);

                certRequest.Subject = dnObj;
                // Suppressing defaults keeps CertEnroll from adding its own extensions and
                // attributes, so the request carries only those added below.
                certRequest.SuppressDefaults = true;

                CX509ExtensionKeyUsage extKeyUsage = new CX509ExtensionKeyUsage();

                // Key usage allows digital signature, non-repudiation, key encipherment and data
                // encipherment together.
                extKeyUsage.InitializeEncode(X509KeyUsageFlags.XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_NON_REPUDIATION_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE);

                certRequest.X509Extensions.Add((CX509Extension)extKeyUsage);


                // Two fixed OIDs go into the enhanced key-usage extension.
                AddExtensionKeyUsage(ref certRequest, new string[]
                {
                    "1.3.6.1.5.5.7.3.2",
                    "1.3.6.1.5.5.7.3.4"
                });

                // A qualified request requires the signing-tool name; it is carried as a string
                // extension under a fixed OID.
                if (isQualifiedCert)
                {
                    if (string.IsNullOrEmpty(subjectSignTool))
                    {
                        throw new CspCryptographyException("Не задано название средств ЭП квалифицированного сертификата.");
                    }

                    AddExtensionToRequest(ref certRequest, "1.2.643.100.111", subjectSignTool);
                }

                // The enrollment object encodes the request; CreateRequest returns Base64, which
                // the next lines wrap between the PEM header and footer.
                X509Enrollment enrollment = new X509Enrollment();
                enrollment.InitializeFromRequest(certRequest);

                cerReqString = "-----BEGIN CERTIFICATE REQUEST-----\r\n";
                cerReqString += enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
                cerReqString += "-----END CERTIFICATE REQUEST-----\r\n";

                // The returned string does not depend on whether a path was given; an existing
                // file at the path is overwritten.
                if (!string.IsNullOrEmpty(reqOutFilePath))
                {
                    using (var stream = System.IO.File.Create(reqOutFilePath))
                    {
                        // По умолчанию использовать utf-8, т.к. юникод                        
                        var bArr = System.Text.Encoding.GetEncoding("utf-8").GetBytes(cerReqString);

                        stream.Write(bArr, 0, bArr.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                throw IdentifyException("Не удалось создать запрос на сертификат. ", ex);
            }

            Logout.Write(logType.Info, "<-- NewPSEKeysGeneration");

            return cerReqString;
        }


        /// <summary>
        /// Wraps InitializeFromValue; a malformed OID string makes it throw, which the calling
        /// method's catch turns into a request failure.
        /// </summary>
        private CObjectId NewCObjectId(string value)
        {
            CObjectId objId = new CObjectId();
            objId.InitializeFromValue(value);

            return objId;
        }

        /// <summary>
        /// Extenstion определяющий ограничения оюласти применения ЭП.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="objIdList"></param>
        private void AddExtensionKeyUsage(ref IX509CertificateRequestPkcs10 request, string[] objIdList)
        {
            // Builds one enhanced key-usage extension holding all given OIDs in array order and
            // adds it to the request; request is passed by ref but the reference itself is never
            // reassigned.
            Logout.Write(logType.Info, "-> AddExtensionKeyUsage");

            CObjectIds objectIds = new CObjectIds();
            CX509ExtensionEnhancedKeyUsage ekuExt = new CX509ExtensionEnhancedKeyUsage();

            foreach (var id in objIdList)
            {
                objectIds.Add(NewCObjectId(id));
            }

            ekuExt.InitializeEncode(objectIds);

            Logout.Write(logType.Debug, ekuExt?.ObjectId.Value);

            request.X509Extensions.Add((CX509Extension)ekuExt);

            Logout.Write(logType.Info, "<- AddExtensionKeyUsage");
        }


        /// <summary>
        /// Two data kinds are declared, while AddExtensionToRequest always writes a string.
        /// </summary>
        enum RequestExtensionDataType
        {
            String,
            Int
        }

        /// <summary>
        /// Добавить в request extension. Только поддерживаемые типы(0x0C).
        /// </summary>
        /// <param name="request"></param>
        /// <param name="objId"></param>
        /// <param name="data"></param>
        private void AddExtensionToRequest(ref IX509CertificateRequestPkcs10 request, string objId, string data)
        {
            // Encodes data as a DER value with tag 0x0C followed by a length and the UTF-8 bytes,
            // and adds it under objId; null data adds nothing.
            Logout.Write(logType.Info, "-> AddExtensionToRequest");

            byte[] msg = null;
            byte[] combinedMsg = null;

            // An empty string still yields a value: tag 0x0C, length 0 and no content bytes.
            if (data != null)
            {
                // По умолчанию использовать utf-8, т.к. юникод                        
                msg = System.Text.Encoding.GetEncoding("utf-8").GetBytes(data);

                // Append ext data type and it's length to extenstion body: one byte below 128,
                // else 0x81 or 0x82 and the length in one or two bytes (DER)
                byte[] length = msg.Length < 0x80 ? new[] { (byte)msg.Length }
                    : msg.Length < 0x100 ? new byte[] { 0x81, (byte)msg.Length } : new byte[] { 0x82, (byte)(msg.Length >> 8), (byte)msg.Length };
                // The buffer holds one tag byte, the length bytes and the content; for 5 content
                // bytes that is 1 + 1 + 5 = 7 bytes, for 200 it starts 0x0C 0x81 0xC8, and for 300
                // it starts 0x0C 0x82 0x01 0x2C.
                combinedMsg = new byte[msg.Length + 1 + length.Length];
                combinedMsg[0] = 0x0C;
                length.CopyTo(combinedMsg, 1);

                // Content starts right after the length bytes, so its offset is 1 + length.Length.
                msg.CopyTo(combinedMsg, 1 + length.Length);
            }

            // Only reached with msg still null when data was null, in which case no extension is
            // added and the exit log line is not written.
            if (msg == null)
            {
                return;
            }

            string base64Msg = Convert.ToBase64String(combinedMsg);

            Logout.Write(logType.Debug, base64Msg);

            CX509Extension ext = new CX509Extension();
            // CertEnroll takes the already encoded value as Base64 and stores it unchanged under
            // the OID.
            ext.Initialize(NewCObjectId(objId), EncodingType.XCN_CRYPT_STRING_BASE64, base64Msg);

            request.X509Extensions.Add(ext);

            Logout.Write(logType.Info, "<- AddExtensionToRequest");
        }


        /// <summary>
        /// Установка сертификата в хранилище из файла. Сертификат из файла сопоставиться с приватным ключем в контейнере.
        /// </summary>
        /// <param name="certificatePath">Путь к сертификату от УЦ.</param>
        public void InstallResponse(string certificatePath)
        {
            // Installs an issued certificate file into the current user's context; the doc comment
            // states that the enrollment pairs it with the private key in the container.
            Logout.Write(logType.Info, "--> InstallResponse");

            try
            {
                Logout.Write(logType.Info, $"Cert path: {certificatePath}");

                // The file may be in any format X509Certificate2 can load; only its DER bytes are
                // passed on, in Base64.
                X509Certificate2 cert = new X509Certificate2(certificatePath);
                string signedCert = Convert.ToBase64String(cert.RawData);

                X509Enrollment enrollment = new X509Enrollment();

                // Initializing in the user context matches the context used for the request in
                // NewPSEKeysGeneration.
                enrollment.Initialize(X509CertificateEnrollmentContext.ContextUser);

                // Untrusted roots are allowed so a certificate whose issuing chain is not trusted
                // on this machine still installs; the empty string is the password argument.
                enrollment.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedRoot,
                    signedCert, EncodingType.XCN_CRYPT_STRING_BASE64, "");                
            }
            catch (Exception ex)
            {
                throw IdentifyException("Не удалось добавить сертификат в хранилище. ", ex);
            }

            Logout.Write(logType.Info, "<-- InstallResponse");
        }

        /// <summary>
        /// Ensures the certificate from certPath is in the user's My store and linked to a private
        /// key, installing it once if it is missing; throws when either condition fails.
        /// </summary>
        public void CheckCertAndPrivateKeyMatch(string certPath, string containerName)
        {
            Logout.Write(logType.Info, "--> CheckCertAndPrivateKeyMatch");
            // This check throws CryptographyException, while the later failures throw
            // CspCryptographyException.
            if (!System.IO.File.Exists(certPath))
            {
                throw new CryptographyException("Сертификата по указанному пути не найдено. ", null);
            }

            var cert2 = FindCertificateInStore(certPath);

            if (cert2 == null)
            {
                // An install failure is only logged; the second lookup decides whether the method
                // fails.
                try
                {
                    InstallResponse(certPath);
                }
                catch (Exception ex)
                {                    
                    Logout.Write(logType.Warn, ex.ToString());
                }

                cert2 = FindCertificateInStore(certPath);                
            }

            if (cert2 == null)
            {
                throw new CspCryptographyException("В хранилище не найден сертификат.");
            }

            // HasPrivateKey being false means the store copy is not associated with any key
            // container, so it cannot be used for signing or decryption.
            if (!cert2.HasPrivateKey)
            {
                throw new CspCryptographyException("Установленный личный сертификат не привязан к ключу.");
            }

            Logout.Write(logType.Info, "<-- CheckCertAndPrivateKeyMatch");
        }

        /// <summary>
        /// Empties the decryption collection, after which the two-path Decrypt lets the platform
        /// find the recipient certificate.
        /// </summary>
        public void ClearCertificates()
        {
            userCertCollection.Clear();
        }


        /// <summary>
        /// Найти сертификат в хранилище "Моё" и добавить его в коллекцию. 
        /// Коллекция сертификат используется при дешифрации.
        /// </summary>
        /// <param name="certPath">Путь к файлу сертификата.</param>
        public void AddCertificate(string certPath)
        {
            // Looks up the store copy of the certificate in certPath and keeps it for Decrypt; the
            // store copy is used because it can carry the link to a private key.
            Logout.Write(logType.Debug, "--> AddCertificate");

            var cert2 = FindCertificateInStore(certPath);

            if (cert2 == null)
            {
                throw new CspCryptographyException("В хранилище не найдено сертификата: " + certPath + ".");
            }

            // Nothing prevents the same certificate from being added twice.
            userCertCollection.Add(cert2);

            Logout.Write(logType.Debug, "<-- AddCertificate");
        }


        /// <summary>
        /// Reads the certificate file only to get its serial number, then searches the current
        /// user's store by that number and returns the first hit or null.
        /// </summary>
        public X509Certificate2 FindCertificateInStore(string certPath, StoreName storeName = StoreName.My)
        {
            Logout.Write(logType.Info, "--> FindCertificatesInStore");

            // Invalid arguments throw before the try, so these exceptions reach the caller without
            // passing through IdentifyException.
            if (string.IsNullOrEmpty(certPath))
            {
                throw new CspCryptographyException("Не верно задан путь к файлу сертификата.");
            }

            if (!System.IO.File.Exists(certPath))
            {
                throw new CspCryptographyException("Файл сертифиата не найден: " + certPath + ".");
            }

            try
            {
                Logout.Write(logType.Debug, $"Cert path: {certPath}");
                Logout.Write(logType.Debug, $"Store name: {storeName.ToString()}");

                X509Certificate2 cert = new X509Certificate2(certPath);

                X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);

                // With validateOnly false, expired or otherwise invalid certificates are still
                // returned by Find.
                bool validateOnly = false;

                store.Open(OpenFlags.ReadOnly);

                // This local collection hides the field of the same name, so the search never
                // changes the certificates collected for decryption.
                var userCertCollection = store.Certificates.Find(X509FindType.FindBySerialNumber,
                            cert.SerialNumber, validateOnly);

                Logout.Write(logType.Debug, "Certificates found: " + userCertCollection.Count.ToString());

                store.Close();

                // Serial numbers are only unique per issuer, so several matches are possible; the
                // first is returned after the warning.
                if (userCertCollection.Count > 1)
                {
                    Logout.Write(logType.Warn, "More than 1 certifiacates found!");
                }                

                Logout.Write(logType.Info, "<-- FindCertificatesInStore");

                return userCertCollection.Count > 0 ? userCertCollection[0] : null;
            }
            catch (Exception ex)
            {
                throw IdentifyException("При попытке найти сертификат в хранилище, произошла ошибка. ", ex);
            }
        }

        /// <summary>
        /// Returns true when the CMS file's signatures check out, or when checkHash is set and only
        /// the content hashes check out; a file that cannot be decoded throws instead of returning
        /// false.
        /// </summary>
        public bool CheckSign(string filePath, bool checkHash = false)
        {
            Logout.Write(logType.Info, "--> IsSigned");

            if (string.IsNullOrEmpty(filePath))
            {
                throw new CspCryptographyException("Не верно задан путь к файлу.");
            }

            if (!System.IO.File.Exists(filePath))
            {
                throw new CspCryptographyException("Файл для проверки подписи не найден: " + filePath + ".");
            }

            try
            {
                Logout.Write(logType.Debug, $"File path: {filePath}");

                byte[] buf = System.IO.File.ReadAllBytes(filePath);

                SignedCms msg = new SignedCms();
                // Decode reads the file as encoded CMS with the content inside.
                msg.Decode(buf);

                bool valid;

                try
                {
                    // Passing true checks the signature values only and skips certificate chain
                    // validation.
                    msg.CheckSignature(true);
                    valid = true;
                }
                catch
                {
                    valid = false;

                    // With checkHash, a file whose signatures fail still counts as valid when its
                    // content hashes match.
                    if (checkHash)
                    {
                        try
                        {
                            Logout.Write(logType.Debug, "Check hash...");
                            msg.CheckHash();
                            valid = true;
                        }
                        catch
                        {
                            valid = false;
                        }
                    }
                }

                Logout.Write(logType.Info, "<-- IsSigned");

                return valid;
            }
            catch (Exception ex)
            {
                throw IdentifyException("Не удалось проверить подпись файла. ", ex);
            }
        }

        /// <summary>
        /// Signs with the store copy of the certificate in certPath; a missing certificate adds
        /// null to the collection, and the failure appears when signing.
        /// </summary>
        public void Sign(string dataPath, string targetPath, string certPath, bool certInSign, bool useAttr)
        {
            X509Certificate2Collection signerCerts = new X509Certificate2Collection();
            X509Certificate2 signerCert = FindCertificateInStore(certPath);
            signerCerts.Add(signerCert);
            Sign(dataPath, targetPath, signerCerts, certInSign, useAttr);
        }

        /// <summary>
        /// Writes a CMS signature of dataPath to targetPath; a target different from the source
        /// gives a detached signature, while the same path gives an attached one that replaces the
        /// file.
        /// </summary>
        public void Sign(string dataPath, string targetPath, X509Certificate2Collection signerCerts, bool certInSign, bool useAttributes)
        {
            Logout.Write(logType.Info, "--> Sign");

            // Validation failures throw before the try and are not mapped by IdentifyException.
            if (signerCerts.Count == 0)
            {
                throw new CspCryptographyException("Список сертификатов для подписания пуст.");
            }

            if (string.IsNullOrEmpty(dataPath))
            {
                throw new CspCryptographyException("Не верно задан путь к файлу.");
            }

            if (!System.IO.File.Exists(dataPath))
            {
                throw new CspCryptographyException("Файл для подписания не найден: " + dataPath + ".");
            }

            try
            {
                //Определения типа файла и его загрузки в буфер
                bool isSeparateDocument = dataPath != targetPath;

                // The whole file is read into memory before signing.
                byte[] dataArr = System.IO.File.ReadAllBytes(dataPath);

                Logout.Write(logType.Debug, $"Data path: {dataPath}");
                Logout.Write(logType.Debug, $"Target path: {targetPath}");
                Logout.Write(logType.Debug, $"Separate: {isSeparateDocument.ToString()}");
                Logout.Write(logType.Debug, $"Cert in sing: {certInSign.ToString()}");
                Logout.Write(logType.Debug, $"Use Attributes: {useAttributes.ToString()}");

                ContentInfo contentInfo = new ContentInfo(dataArr);

                // The second argument marks the content as detached, so it is left out of the
                // encoded message.
                SignedCms signedMessage = new SignedCms(contentInfo, isSeparateDocument);

                // These three provider type values get their own rule for how the signer is
                // identified.
                var curvePError = ProviderInfo.Type == 2 || ProviderInfo.Type == 77 || ProviderInfo.Type == 78;

                // useAttributes true selects issuer and serial number, false selects the subject
                // key identifier.
                SubjectIdentifierType sit = useAttributes ? SubjectIdentifierType.IssuerAndSerialNumber : SubjectIdentifierType.SubjectKeyIdentifier;

                // For these provider types a false useAttributes is refused, and otherwise the
                // subject key identifier is used whatever was chosen above.
                if (curvePError)
                {
                    //“Provider can’t use IssuerAndSerialNumber”

                    if (!useAttributes)
                    {
                        throw new CspCryptographyException("Данный тип подписи не поддерживается этим CSP.");
                    }

                    sit = SubjectIdentifierType.SubjectKeyIdentifier;
                    
                }

                foreach (X509Certificate2 signerCert in signerCerts)
                {
                    Logout.Write(logType.Debug, $"Cert HasPrivateKey:{signerCert.HasPrivateKey.ToString()}");

                    // certInSign decides whether the signer's certificate is embedded, without its
                    // chain.
                    CmsSigner cmsSigner = new CmsSigner
                    {
                        Certificate = signerCert,
                        IncludeOption = certInSign ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
                        SignerIdentifierType = sit
                    };

                    // Silent false allows the provider to show its PIN or key-container dialog
                    // while signing.
                    signedMessage.ComputeSignature(cmsSigner, false);
                    // The loop stops after its first pass, so only the first certificate in the
                    // collection signs.
                    break;
                }

                byte[] buffer = signedMessage.Encode();

                // File.Create overwrites the target; with an attached signature this replaces the
                // original data file.
                using (var stream = System.IO.File.Create(targetPath))
                {
                    stream.Write(buffer, 0, buffer.Length);
                }
            }
            catch (Exception ex)
            {
                throw IdentifyException("Не удалось подписать файл. ", ex);
            }

            Logout.Write(logType.Info, "<-- Sign");
        }

        /// <summary>
        /// Verifies a CMS file, strips its signatures and overwrites the same path with the inner
        /// content; verification failure throws and leaves the file untouched.
        /// </summary>
        public void RemoveSign(string filePath, bool checkHash = false)
        {
            Logout.Write(logType.Info, "--> RemoveSign");

            if (string.IsNullOrEmpty(filePath))
            {
                throw new CspCryptographyException("Не верно задан путь к файлу.");
            }

            if (!System.IO.File.Exists(filePath))
            {
                throw new CspCryptographyException("Файл для снятия подписи не найден: " + filePath + ".");
            }

            try
            {
                Logout.Write(logType.Debug, $"File path: {filePath}");

                byte[] signedMessage;

                // A single Read fills the buffer sized to the whole file.
                using (var fileStream = System.IO.File.OpenRead(filePath))
                {
                    signedMessage = new byte[fileStream.Length];
                    fileStream.Read(signedMessage, 0, signedMessage.Length);
                }

                SignedCms signedCms = new SignedCms();
                signedCms.Decode(signedMessage);

                // With checkHash, a signature failure falls back to a hash check, and only a
                // failure of both aborts.
                if (checkHash)
                {
                    try
                    {
                        signedCms.CheckSignature(true);
                    }
                    catch
                    {
                        Logout.Write(logType.Debug, "Check hash...");
                        signedCms.CheckHash();
                    }
                }
                else
                {
                    // Without checkHash the signature check alone decides, chain validation again
                    // skipped.
                    signedCms.CheckSignature(true);
                }

                foreach (var signerInfo in signedCms.SignerInfos)
                {
                    signedCms.RemoveSignature(signerInfo);
                }

                // The content is taken after the signatures are removed; it is the data embedded
                // in the signed message.
                byte[] buffer = signedCms.ContentInfo.Content;

                // The original file is deleted before the new one is written, so a failed write
                // leaves no file at this path.
                System.IO.File.Delete(filePath);

                using (var fileStream = System.IO.File.Create(filePath))
                {
                    fileStream.Write(buffer, 0, buffer.Length);
                }

                Logout.Write(logType.Info, "<-- RemoveSign");
            }
            catch (Exception ex)
            {
                throw IdentifyException("Не удалось удалить подпись. ", ex);
            }
        }

        /// <summary>
        /// Loads every certificate path into a collection for the overload below; a bad path throws
        /// here without being mapped by IdentifyException, and an empty list gives the error below.
        /// </summary>
        public void Encrypt(string dataPath, string targetPath, List<string> certPaths)
        {
            X509Certificate2Collection certCollection = new X509Certificate2Collection();
            foreach (var path in certPaths)
            {
                certCollection.Add(new X509Certificate2(path));
            }

            if (certCollection.Count == 0)
            {
                throw new CspCryptographyException("Не удалось получить сертификаты для шифрования");
            }

            Encrypt(dataPath, targetPath, certCollection);
        }

        /// <summary>
        /// Encrypts a file as CMS enveloped data for every recipient certificate and writes the
        /// encoding to targetPath, overwriting it.
        /// </summary>
        public void Encrypt(string dataPath, string targetPath, X509Certificate2Collection recipientCertsCollection)
        {
            Logout.Write(logType.Info, "--> Encrypt");


            if (recipientCertsCollection.Count == 0)
            {
                throw new CspCryptographyException("Список сертификатов для шифрования пуст.");
            }

            if (string.IsNullOrEmpty(dataPath))
            {
                throw new CspCryptographyException("Не верно задан путь к файлу.");
            }

            if (!System.IO.File.Exists(dataPath))
            {
                throw new CspCryptographyException("Файл для шифрования не найден: " + dataPath + ".");
            }

            try
            {
                Logout.Write(logType.Debug, $"Data path: {dataPath}");
                Logout.Write(logType.Debug, $"Target path: {targetPath}");

                byte[] dataArr;

                using (var fileStream = System.IO.File.OpenRead(dataPath))
                {
                    dataArr = new byte[fileStream.Length];
                    fileStream.Read(dataArr, 0, dataArr.Length);
                }

                ContentInfo contentInfo = new ContentInfo(dataArr);

                EnvelopedCms envCms = new EnvelopedCms(contentInfo);

                // Recipients are identified by issuer and serial number, so decryption needs a
                // certificate with the same issuer and serial and its private key.
                CmsRecipientCollection recipients = new CmsRecipientCollection(SubjectIdentifierType.IssuerAndSerialNumber, recipientCertsCollection);

                // The content-encryption algorithm is left to EnvelopedCms's default choice.
                envCms.Encrypt(recipients);
                dataArr = envCms.Encode();

                using (var stream = System.IO.File.Create(targetPath))
                {
                    stream.Write(dataArr, 0, dataArr.Length);
                }                

                Logout.Write(logType.Info, "<-- Encrypt");
            }
            catch (Exception ex)
            {
                throw IdentifyException("Не удалось зашифровать файл в адрес получателя.", ex);
            }
        }

        /// <summary>
        /// Uses the certificates collected through AddCertificate.
        /// </summary>
        public void Decrypt(string dataPath, string targetPath)
        {
            Decrypt(dataPath, targetPath, userCertCollection);
        }

        /// <summary>
        /// Decodes CMS enveloped data from filePath, decrypts it with a matching private key and
        /// writes the plain content to targetFilePath.
        /// </summary>
        public void Decrypt(string filePath, string targetFilePath, X509Certificate2Collection recipientCertsCollection)
        {
            Logout.Write(logType.Debug, "--> Decrypt");
            if (string.IsNullOrEmpty(filePath))
            {
                throw new CspCryptographyException("Не верно задан путь к файлу.");
            }

            if (!System.IO.File.Exists(filePath))
            {
                throw new CspCryptographyException("Файл для дешифрования не найден: " + filePath + ".");
            }

            try
            {
                var env = new EnvelopedCms();
                byte[] buffer;

                using (System.IO.FileStream fileStream = System.IO.File.OpenRead(filePath))
                {
                    byte[] data = new byte[fileStream.Length];
                    fileStream.Read(data, 0, data.Length);

                    env.Decode(data);
                }

                // An empty collection lets EnvelopedCms search the system stores for a recipient
                // certificate with a private key; a non-empty one adds those certificates to the
                // search.
                if (recipientCertsCollection.Count == 0)
                {
                    // Дешифровать имея один сертификат, соотв. приватному ключу                    

                    env.Decrypt();
                }
                else
                {
                    // Дешифровать имея набор сертификатов, но только если есть парный приватный ключ
                    env.Decrypt(recipientCertsCollection);
                }


                // The decrypted content replaces the enveloped content in ContentInfo after
                // Decrypt succeeds.
                buffer = env.ContentInfo.Content;

                using (System.IO.FileStream fileStream = System.IO.File.Create(targetFilePath))
                {
                    fileStream.Write(buffer, 0, buffer.Length);
                }

                Logout.Write(logType.Debug, "<-- Decrypt");
            }
            catch (Exception ex)
            {
                throw IdentifyException("Не удалось расшифровать файл. ", ex);
            }
        }

        /// <summary>
        /// Lists installed providers, optionally keeping only those with at least one algorithm
        /// whose first OID is in targetAlgOids; null or an empty list returns all of them.
        /// </summary>
        public static List<CCspInformation> GetCspList(List<string> targetAlgOids = null)
        {
            Logout.Write(logType.Info, "--> GetCspList");
            var res = new List<CCspInformation>();
            CCspInformations csps = new CCspInformations();
            // The collection starts empty and is filled with all providers that CertEnroll reports
            // as available.
            csps.AddAvailableCsps();

            Logout.Write(logType.Debug, "Target algorithm oids count: " + (targetAlgOids != null ? targetAlgOids.Count : 0).ToString());

            foreach (CCspInformation csp in csps)
            {
                // The second test already covers null; both together mean an empty or missing
                // filter keeps every provider.
                if (targetAlgOids == null || !(targetAlgOids?.Count > 0))
                {
                    res.Add(csp);
                }
                else
                {
                    foreach (ICspAlgorithm cspAlg in csp.CspAlgorithms)
                    {
                        // As in the constructor, only the algorithm OID at index 0 is compared,
                        // and a null OID is skipped.
                        var oidAlgo = cspAlg.GetAlgorithmOid(0, AlgorithmFlags.AlgorithmFlagsNone)?.Value;
                        if (oidAlgo != null && targetAlgOids.Contains(oidAlgo))
                        {
                            res.Add(csp);
                            // Leaving at the first match adds each provider at most once even when
                            // several algorithms match.
                            break;
                        }
                    }
                }
            }

            Logout.Write(logType.Debug, "Result count: " + res.Count.ToString());
            Logout.Write(logType.Info, "<-- GetCspList");

            return res;
        }


        /// <summary>
        /// Copies every certificate from a current-user store into a new collection and closes the
        /// store; the collection stays valid after Close.
        /// </summary>
        public static X509Certificate2Collection GetCertsFromStore(StoreName storeName = StoreName.My)
        {
            var certs = new X509Certificate2Collection();

            X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            foreach(var cert in store.Certificates)
            {
                certs.Add(cert);
            }

            store.Close();
            return certs;
        }

        /// <summary>
        /// Adds the certificate from a file to a current-user store; only what X509Certificate2
        /// loads from the file is added.
        /// </summary>
        public static void AddCertToStore(string certPath, StoreName storeName = StoreName.My)
        {
            Logout.Write(logType.Info, "--> AddCertToStore");

            if (string.IsNullOrEmpty(certPath))
            {
                throw new CspCryptographyException("Не верно задан путь к файлу сертификата.");
            }

            if (!System.IO.File.Exists(certPath))
            {
                throw new CspCryptographyException("Файл сертификата для добавления в хранилище не найден: " + certPath);
            }

            try
            {
                Logout.Write(logType.Debug, $"Cert path: {certPath}");
                Logout.Write(logType.Debug, $"Store name: {storeName.ToString()}");

                X509Certificate2 cert = new X509Certificate2(certPath);

                X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
                // Write access is needed to add; a failure to open or add is mapped through
                // IdentifyException.
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();
            }
            catch (Exception ex)
            {
                throw IdentifyException("Не удалось добавить сертификат в хранилище. ", ex);
            }

            Logout.Write(logType.Info, "<-- AddCertToStore");
        }


        enum ErrorCode
        {
            CANCEL_OPERATION = 0xB3,
            BAD_PASSWORD = 0xA9
        }

        /// <summary>
        /// Chooses the exception type by searching the message of ex for known provider texts in
        /// Russian; messages in another language fall through to the generic wrapper.
        /// </summary>
        private static Exception IdentifyException(string msg, Exception ex)
        {
            // The missing-container text is checked first, so it wins even when the same exception
            // also mentions a cancel or PIN text.
            if (ex.Message.Contains("Набор ключей не существует"))
            {
                return new CspCryptographyException("Не удалось найти контейнер с приватным ключом. ", ex);
            }                    
            else if (ex.Message.Contains("Действие было отменено пользователем") || ex.Message.Contains("Операция была отменена пользователем."))
            {
                return new CancelOperationException("Операция отменена пользователем. ", ex);
            }
            else if (ex.Message.Contains("Введен неправильный PIN-код"))
            {
                return new BadPsePasswordException("Введен не верный пароль от контейнера. ", ex);
            }
            else if (ex is CspCryptographyException)
            {
                // An exception already of this type is returned as it is, so nested calls do not
                // wrap their own errors twice.
                return ex;
            }

            // Everything else is wrapped with the caller's message, keeping ex as the inner
            // exception.
            return new CspCryptographyException(msg, ex);
        }

    }
}
