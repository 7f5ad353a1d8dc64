/*
 * Wraps a cryptographic provider in a stateful service. Initialize creates the manager,
 * OpenSession activates a key container and loads CA and CRL files, and ActivateUserCertificate
 * and AddRecipientEnvironment choose the sender and recipient certificates. Operations that sign,
 * encrypt or decrypt depend on that order, because each step checks a flag or path that an earlier
 * step set, and CloseSession resets all of them. MultiSyncDataProcess takes data from text, a
 * local file or HTTP and unwraps it in ExtractData (decrypt, strip signature, decompress). It then
 * hands each resulting file to ProcessData, which signs, compresses and encrypts it and then saves
 * or uploads it. The class also installs and lists certificates in system stores and opens file
 * and folder dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace GalviNia
{
    public class CryptService
    {
        /// <summary>
        /// Менеджер криптографии
        /// </summary>
        private ICryptographyManager cryptManager = null;
        /// <summary>
        /// Throws CryptographyServiceException whenever the backing field is null, which holds
        /// before Initialize and again after Finalizate, so every method reaching the manager fails
        /// with that error instead of a null reference. The setter is private: only Initialize
        /// assigns it and only Finalizate clears it.
        /// </summary>
        public ICryptographyManager CryptManager
        {
            get
            {
                if (cryptManager == null)
                {
                    throw new CryptographyServiceException("Провайдер не был инициализирован.");
                }
                return cryptManager;
            }
            private set
            {
                cryptManager = value;
            }
        }

        /// <summary>
        /// Криптосервис был инициализирован
        /// </summary>
        public bool IsInitialized { get; private set; } = false;
        /// <summary>
        /// Сессия ключа была открыта
        /// </summary>
        public bool SessionIsOpened { get; private set; } = false;


        /// <summary>
        /// Holds -1 until Initialize stores the requested type and returns to -1 in Finalizate;
        /// together with providerName and providerResourceUrl it is what ProviderInitialize
        /// compares to decide whether a new provider is needed.
        /// </summary>
        public int providerType { get; private set; } = -1;
        /// <summary>
        /// Название провайдера
        /// </summary>
        public string providerName { get; private set; } = "";
        /// <summary>
        /// Ссылка на ресурс провайдера (при перезагрузке)
        /// </summary>
        public string providerResourceUrl { get; private set; } = null;

        /// <summary>
        /// Путь к папке контейнера ключа последнего профиля
        /// </summary>
        public string lastPseDir { get; set; } = null;
        /// <summary>
        /// Информация об издателе под которым был получен ключ последнего профиля
        /// </summary>
        public string lastAcName { get; set; } = null;
        /// <summary>
        /// Список url сертификата УЦ последнего профиля
        /// </summary>
        public string lastCAUrls { get; set; } = null;
        /// <summary>
        /// Список url списка отзыва сертификата УЦ последнего профиля
        /// </summary>
        public string lastCRLUrls { get; set; } = null;

        /// <summary>
        /// Container path and password that OpenSession remembers after the keys and environment
        /// have loaded; ActivateUserCertificate checks certificates against exactly these values,
        /// and CloseSession resets both to empty strings.
        /// </summary>
        private string validPSEDirectory = "";
        internal string validPsePassword { get; private set; } = "";
        /// <summary>
        /// Set by ActivateUserCertificate; an empty value blocks signing and decryption in
        /// MultiSyncDataProcess, and ProcessData passes it to SignData.
        /// </summary>
        private string currentSenderCertPath = "";
        /// <summary>
        /// Every path added by AddRecipientEnvironment, duplicates included; ProcessData encrypts
        /// to the whole list, so each entry adds a recipient until ClearRecipientEnvironment or
        /// CloseSession empties it.
        /// </summary>
        private List<string> currentRecipientCertPath = new List<string>();

        /// <summary>
        /// Инициализация библиотеки криптопровайдера
        /// </summary>
        /// <param name="provType">Тип провайдера</param>
        /// <param name="provName">Имя провайдера (cjncbkae криптопровайдера)</param>
        /// <param name="reloadResource">Перезагружать скрипт с ресурса сервера</param>
        /// <param name="resourceURL">Ссылка на скрипт инициализации провайдера</param>
        public void Initialize(int provType, string provName, bool reloadResource, string resourceURL)
        {
            Logout.Write(logType.Info, "--:> Initialize...");
            // Re-initializing first finalizes the old provider through CloseSession(true), which
            // also deletes the temporary folder and forgets the open session, so nothing from the
            // previous provider carries over.
            if (IsInitialized)
            {
                CloseSession(true);
            }
            // The provider fields below are recorded only after provider.Initialize returns; if
            // creation or initialization throws, IsInitialized stays false when an earlier
            // provider was just finalized above.
            CryptographyProvider provider = CryptographyProvider.Create(provType, provName, reloadResource, resourceURL);
            CryptManager = provider.Initialize();
            providerResourceUrl = resourceURL;
            providerType = provType;
            providerName = provName;
            IsInitialized = true;
            Logout.Write(logType.Info, "<:-- Initialize complete");
        }

        /// <summary>
        /// Инициализация провайдера, если он ещё не инициализирован с теми же параметрами
        /// </summary>
        public void ProviderInitialize(int provType, string provName, bool reloadResource, string resourceURL)
        {
            // Any difference in type, name or resource URL triggers a full Initialize, closing the
            // current session; reloadResource takes no part in the comparison, so a call that
            // differs only in the reload flag does nothing while the provider is up.
            if (!IsInitialized || providerType != provType || providerName != provName || providerResourceUrl != resourceURL)
            {
                Initialize(provType, provName, reloadResource, resourceURL);
            }
        }

        /// <summary>
        /// Установка сертификата: в контейнер ключа (updateContainer) или в хранилище store
        /// </summary>
        public void InstallCertificate(string certificate, string containerName, string password, string store, bool updateContainer)
        {
            Logout.Write(logType.Info, "--:> InstallCertificate");
            CheckInitialized();
            // The base64 text is decoded into a temporary .cer file because the manager and
            // CspCryptography calls take file paths; only a FormatException from decoding is
            // turned into InvalidParameterException.
            string certPath = IOManager.GetTempFile(".cer");
            try
            {
                File.WriteAllBytes(certPath, Convert.FromBase64String(certificate));
            }
            catch (FormatException ex)
            {
                throw new InvalidParameterException("Сертификат не в формате base64.", ex);
            }

            if (updateContainer)
            {
                // Keys are activated before CheckMatchCertificateAndKeys compares the certificate
                // file with the key in that container; a mismatch ends in BadPsePathException.
                CryptManager.ActivateKeys(containerName, password);
                if (!CryptManager.CheckMatchCertificateAndKeys(certPath, containerName, password))
                {
                    throw new BadPsePathException("В контейнере не обнаружено ключа, соответствующего сертификату: " + containerName);
                }
            }
            else
            {
                // Without updateContainer the certificate goes into the system store named by
                // store, which ParseStoreName reads ignoring case, so "my" and "My" select the
                // same store.
                CspCryptography.AddCertToStore(certPath, ParseStoreName(store));
            }
            Logout.Write(logType.Info, "<:-- InstallCertificate");
        }

        /// <summary>
        /// Сертификаты хранилища пользователя, прошедшие фильтр
        /// </summary>
        internal List<Dictionary<string, object>> GetClientCerts(CryptographyProvider provider, CertsFilter filter, bool includeBody)
        {
            // The provider argument is used only for its Name in this log line; certificates come
            // from the store named in filter, and filter.CheckSuccess decides which ones are kept.
            Logout.Write(logType.Info, "--:> GetClientCerts (provider: " + provider.Name + ", store: " + filter.StoreName + ")");
            var certs = new List<Dictionary<string, object>>();
            foreach (X509Certificate2 cert in CspCryptography.GetCertsFromStore(ParseStoreName(filter.StoreName)))
            {
                if (!filter.CheckSuccess(cert))
                {
                    continue;
                }
                // Each certificate becomes a flat dictionary: validfrom and validto carry DateTime
                // values, alg the OID of the public key algorithm, and haskey whether a private
                // key is associated.
                var certInfo = new Dictionary<string, object>
                {
                    ["thumbprint"] = cert.Thumbprint,
                    ["serial"] = cert.SerialNumber,
                    ["subject"] = cert.Subject,
                    ["issuer"] = cert.Issuer,
                    ["validfrom"] = cert.NotBefore,
                    ["validto"] = cert.NotAfter,
                    ["alg"] = cert.PublicKey.Oid.Value,
                    ["haskey"] = cert.HasPrivateKey
                };
                // The raw DER encoding is added as base64 only when includeBody is set.
                if (includeBody)
                {
                    certInfo["body"] = Convert.ToBase64String(cert.RawData);
                }
                certs.Add(certInfo);
            }
            Logout.Write(logType.Info, "<:-- GetClientCerts: " + certs.Count);
            return certs;
        }

        /// <summary>
        /// Maps a store name to the StoreName enum ignoring case; any text that Enum.TryParse
        /// rejects becomes an InvalidParameterException naming the value.
        /// </summary>
        private static StoreName ParseStoreName(string store)
        {
            StoreName storeName;
            if (!Enum.TryParse(store, true, out storeName))
            {
                throw new InvalidParameterException("Неизвестное хранилище сертификатов: " + store);
            }
            return storeName;
        }

        /// <summary>
        /// Проверка что криптографический сервис был инициализирован
        /// </summary>
        public void CheckInitialized()
        {
            if (!IsInitialized)
            {
                throw new CryptographyServiceException("Криптосервис должен быть инициализирован.");
            }
        }

        /// <summary>
        /// Закрывает сессию ключа
        /// </summary>
        /// <param name="finalizate">Завершить работу криптографического сервиса</param>
        public void CloseSession(bool finalizate = false)
        {
            Logout.Write(logType.Info, "--:> CloseSession");
            Logout.Write(logType.Info, "Finalizate: " + finalizate);
            // Before initialization there is no manager to clear, so the call returns without
            // resetting any field.
            if (!IsInitialized)
            {
                return;
            }
            //список сертификатов сбрасываются при закрытии сессии
            CryptManager.ClearAll();
            // ClearAll has to run before Finalizate, because Finalizate sets CryptManager to null
            // and any later access through the property would throw.
            if (finalizate)
            {
                Finalizate();
            }
            //сброс параметров текущего использования
            lastPseDir = null;
            lastAcName = null;
            lastCAUrls = null;
            lastCRLUrls = null;
            validPSEDirectory = "";
            validPsePassword = "";
            currentSenderCertPath = "";
            // Clearing this flag makes both certificate activation methods, and signing,
            // encryption and decryption in MultiSyncDataProcess, refuse to run until OpenSession
            // is called again.
            SessionIsOpened = false;
            ClearRecipientEnvironment();
            Logout.Write(logType.Info, "<:-- CloseSession");
        }

        /// <summary>
        /// Завершает работу криптографического сервиса
        /// </summary>
        public void Finalizate()
        {
            Logout.Write(logType.Info, "--:> Finalizate");
            // CheckInitialized throws once the service is finalized, so a second direct call to
            // Finalizate fails; CloseSession avoids that by testing IsInitialized itself.
            CheckInitialized();
            // IsInitialized is cleared before the cleanup steps, so if deleting the folder or
            // finalizing the manager throws, the service still reports itself uninitialized.
            IsInitialized = false;
            //стираем загруженные файлы временных сертификатов CA и CRL
            if (Directory.Exists(AppPath.Temp))
            {
                // The whole temporary tree is removed recursively, including the decompression
                // folders ExtractData creates under AppPath.Temp.
                Directory.Delete(AppPath.Temp, true);
            }
            CryptManager.Finalizate();
            CryptManager = null;
            //стираем информацию о провайдере
            providerType = -1;
            providerName = "";
            providerResourceUrl = null;
            Logout.Write(logType.Info, "<:-- Finalizate");
        }

        /// <summary>
        /// Выбрать директорию
        /// </summary>
        /// <returns>Возвращает путь к директории или строку "cancel" в случае отмены, либо строку содержащую ошибку "error:[msg]"</returns>
        public string SelectDirectory(string title, string startDir)
        {
            Logout.Write(logType.Info, "--:> SelectDirectory");
            // A null startDir falls back to the user's Documents folder; SaveFile and SelectFiles
            // use the same default.
            if (startDir == null)
            {
                startDir = AppPath.Documents;
            }
            Logout.Write(logType.Debug, "SelectDirectory: title=" + title + ", startPath=" + startDir);
            DialogManager dialogs = new DialogManager(true);
            string path = dialogs.OpenFolder(title, startDir);
            Logout.Write(logType.Debug, "Selected directory: " + path);
            Logout.Write(logType.Info, "<:-- SelectDirectory");
            return path;
        }

        /// <summary>
        /// Выбрать директорию и имя файла
        /// </summary>
        /// <returns>Возвращает словарь содержащий путь, директорию, имя файла или строку "cancel" в случае отмены, либо строку содержащую ошибку "error:[msg]"</returns>
        public Dictionary<string, object> SaveFile(string title, string startDir, string filename, string filter)
        {
            Logout.Write(logType.Info, "--:> SaveFile");
            if (startDir == null)
            {
                startDir = AppPath.Documents;
            }
            // Unlike startDir, a missing filter is not defaulted and stops the call with
            // IllegalArgumentException before any dialog opens.
            if (filter == null)
            {
                throw new IllegalArgumentException("Фильтр файлов не задан.");
            }
            Dictionary<string, object> filepath = new Dictionary<string, object>();
            DialogManager dialogs = new DialogManager(true);
            Logout.Write(logType.Debug, "SaveFile: title=" + title + ", startPath=" + startDir + ", filter=" + filter);
            string path = dialogs.SaveFile(title, startDir, filename, filter);
            // Directory, bare name and extension are split from the returned path with
            // System.IO.Path, e.g. C:\docs\report.pdf gives dir C:\docs, filename report and
            // extension .pdf.
            filepath["path"] = path;
            filepath["dir"] = Path.GetDirectoryName(path);
            filepath["filename"] = Path.GetFileNameWithoutExtension(path);
            filepath["extension"] = Path.GetExtension(path);
            Logout.Write(logType.Debug, "Selected path: " + path);
            Logout.Write(logType.Info, "<:-- SaveFile");
            return filepath;
        }

        /// <summary>
        /// Выбрать файл или несколько
        /// </summary>
        /// <returns>Возвращает словарь содержащий пути, имена файлов, размер файлов, число или строку "cancel" в случае отмены, либо строку содержащую ошибку "error:[msg]"</returns>
        public Dictionary<string, object> SelectFiles(string title, string startDir, string filenames, string filter, bool? multiselect)
        {
            Logout.Write(logType.Info, "--:> SelectFiles");
            if (startDir == null)
            {
                startDir = AppPath.Documents;
            }
            if (filter == null)
            {
                throw new IllegalArgumentException("Фильтр файлов не задан.");
            }
            // multiselect is nullable so that a missing value can be rejected here; true opens the
            // multi-file dialog and false the single-file one.
            if (multiselect == null)
            {
                throw new IllegalArgumentException("Не указан режим выбора файлов.");
            }
            Dictionary<string, object> filepath = new Dictionary<string, object>();
            Dictionary<string, string> filearr = new Dictionary<string, string>();
            Dictionary<string, long> filesizes = new Dictionary<string, long>();
            Logout.Write(logType.Debug, String.Format("SelectFiles: title={0}, startPath={1}, filter={2}, multiselect={3}", title, startDir, filter, multiselect));
            string[] files;
            DialogManager dialogs = new DialogManager(true);
            if (multiselect == true)
            {
                files = dialogs.OpenFiles(title, startDir, filenames, filter);
            }
            else
            {
                string fl = dialogs.OpenFile(title, startDir, filenames, filter);
                // A single choice is wrapped in a one-element array and a null result kept as
                // null, so both modes share the loop below.
                files = (fl == null ? null : new string[] { fl });
            }
            // When nothing is chosen the dictionary comes back with no keys at all, not with a
            // zero count.
            if (files != null)
            {
                foreach (string file in files)
                {
                    Logout.Write(logType.Debug, "Selected path: " + file);
                    // Both maps are keyed by the bare file name, so choosing C:\docs\a.txt gives
                    // list["a.txt"] = C:\docs\a.txt and sizes["a.txt"] = its length in bytes; a
                    // repeated name makes Dictionary.Add throw ArgumentException.
                    filearr.Add(Path.GetFileName(file), file);
                    filesizes.Add(Path.GetFileName(file), new FileInfo(file).Length);
                }
                filepath.Add("list", filearr);
                filepath.Add("sizes", filesizes);
                // count equals the number of chosen files, since a repeated name would already
                // have thrown above.
                filepath.Add("count", filearr.Count);
            }
            Logout.Write(logType.Info, "<:-- SelectFiles");
            return filepath;
        }

        /// <summary>
        /// Открывает сессию личного ключа
        /// </summary>
        /// <param name="pseDirectory">Расположение ключевого контейнера</param>
        /// <param name="cryptEnvironment">Окружение криптографической информации</param>
        /// <param name="psePassword">Пароль от ключевого контейнера</param>
        /// <param name="additionalSession">Дополнительная Сессия</param>
        public void OpenSession(string pseDirectory, CryptEnvironment cryptEnvironment, string psePassword, bool additionalSession = false)
        {
            Logout.Write(logType.Info, "--:> OpenSession");
            // A request for an additional session while one is open is ignored entirely, keeping
            // the current container, password and environment; an additional request with no open
            // session still goes through.
            if (SessionIsOpened & additionalSession)
            {
                Logout.Write(logType.Info, "<:-- Skip OpenSession");
                return;
            }
            CheckInitialized();
            Logout.Write(logType.Debug, String.Format("Additional:  {0}", additionalSession));
            //открывает и сканирует контейнер с ключом
            CryptManager.ActivateKeys(pseDirectory, psePassword, !additionalSession);
            //производим загрузку сертификатов CA и CRL и выполняем запись в криптосервис
            ActivateEnvironment(cryptEnvironment);
            // Flag, path and password are stored only after both keys and environment loaded, so a
            // failure in either leaves the earlier session values untouched; the third
            // ActivateKeys argument above is the negation of additionalSession.
            SessionIsOpened = true;
            validPSEDirectory = pseDirectory;
            validPsePassword = psePassword;
            Logout.Write(logType.Info, "<:-- OpenSession");
        }

        private void ActivateEnvironment(CryptEnvironment cryptEnv)
        {
            Logout.Write(logType.Info, "-:> ActivateEnvironment");
            // A null environment is rejected before any folder is created.
            if (cryptEnv == null)
            {
                throw new CryptographyServiceException("Неприемлемое криптоокружение.");
            }
            // CA and CRL files are kept in separate folders per CA name, so environments of
            // different authorities do not mix; CreateDirectory does nothing when a folder already
            // exists.
            string strCaDir = AppPath.getCACertificatesDir(cryptEnv.CaName);
            string strCrlDir = AppPath.getCRLCertificatesDir(cryptEnv.CaName);
            Directory.CreateDirectory(strCaDir);
            Directory.CreateDirectory(strCrlDir);

            foreach (string certUri in cryptEnv.CaCertList)
            {
                DownloadCertificate(certUri, strCaDir);
            }

            foreach (string certUri in cryptEnv.CrlCertList)
            {
                DownloadCertificate(certUri, strCrlDir);
            }

            // The manager receives whole folders, not only the files listed above, so certificates
            // left there by earlier calls for the same CA name are added as well.
            CryptManager.AddCAs(strCaDir);
            CryptManager.AddCRLs(strCrlDir);
            Logout.Write(logType.Info, "<:- ActivateEnvironment complete");
        }

        /// <summary>
        /// Загружает сертификат из сети или копирует из локальной сети
        /// </summary>
        /// <param name="certificateURL"></param>
        /// <param name="targetDir"></param>
        private string DownloadCertificate(string certificateURL, string targetDir)
        {
            // The local name is the last segment of the URL, which Path.GetFileName also splits on
            // '/', so a URL ending in /ca/root.cer is stored as root.cer in targetDir.
            string filename = Path.GetFileName(certificateURL);
            string localFilepath = Path.Combine(targetDir, filename);
            // An existing file of that name is reused as it is; two URLs with the same last
            // segment therefore map to one local file.
            if (!File.Exists(localFilepath))
            {
                Directory.CreateDirectory(targetDir);
                NetworkManager.DownloadData(new Uri(certificateURL), localFilepath, false);
            } else
            {
                Logout.Write(logType.Debug, "Skip download cert (Exsist: true): " + filename);
            }
            return localFilepath;
        }

        /// <summary>
        /// Формирует запрос на получение сертификата 
        /// </summary>
        /// <param name="clientInfo">Данные владельца</param>
        /// <param name="pseDirectory">Путь к папке контейнера</param>
        /// <param name="psePassword">Пароль от контейнера</param>
        /// <param name="subjectSignTool">Подпись на запросе</param>
        /// <param name="isQualifiedCert">Квалифицированный сертификат</param>
        /// <returns>Ответ функции содержит информацию сертификата в формате base64</returns>
        public Dictionary<string, object> QueryCertificate(string pseDirectory, string psePassword, CryptoLibraryDistinguishedInfo clientInfo, bool isQualifiedCert, string subjectSignTool)
        {
            Logout.Write(logType.Info, "--:> QueryCertificate");
            CheckInitialized();
            // Only clientInfo is checked here; the container path and password go straight to
            // GenerateCertificateRequest, which creates the keys and returns the request text.
            if (clientInfo == null)
            {
                throw new CryptographyServiceException("Неприемлемый объект информации о клиенте.");
            }

            // The caller reads the request text from the "certificate" key; the "request" entry
            // keeps its empty starting value.
            Dictionary<string, object> response = new Dictionary<string, object>() { { "request", "" } };
            //создаем ключи и получаем запрос на сертификат  
            string request = CryptManager.GenerateCertificateRequest(pseDirectory, psePassword, clientInfo, isQualifiedCert, subjectSignTool);
            //помещаем в ответ запроса
            response["certificate"] = request;
            Logout.Write(logType.Info, "<:-- QueryCertificate");
            return response;
        }

        /// <summary>
        /// Добавляет окружения получателя(ей)
        /// </summary>
        /// <param name="cryptEnv">Окружение криптографической информации</param>
        /// <param name="recipientCertURI">Сертификат получателя</param>
        public void AddRecipientEnvironment(CryptEnvironment cryptEnv, System.Uri recipientCertURI)
        {
            Logout.Write(logType.Info, "--:> AddRecipientEnvironment");
            //без сессии импорт сертификата не происходит в личное хранилище (MS CAPI)
            if (!SessionIsOpened)
            {
                throw new CryptographyServiceException("Сессия ключа должна быть открыта. ");
            }

            if (cryptEnv == null)
            {
                throw new CryptographyServiceException("Неприемлемое криптоокружение получателя.");
            }

            if (recipientCertURI.AbsoluteUri == null)
            {
                throw new CryptographyServiceException("Неприемлемый URL сертификата получателя.");
            }

            // The recipient's CA and CRL folders are loaded first, so an unsupported scheme or a
            // failed certificate download still leaves them added to the manager.
            ActivateEnvironment(cryptEnv);
            string recipientCertPath = "";
            // Only http and https are accepted; file and other schemes raise
            // CryptographyServiceException.
            if (recipientCertURI.Scheme != "https" && recipientCertURI.Scheme != "http")
            {
                throw new CryptographyServiceException("Ссылка типа " + recipientCertURI.Scheme + " на сертификат не поддерживается.");
            }

            if (recipientCertURI.Scheme == "https" || recipientCertURI.Scheme == "http")
            {
                // Recipient certificates share AppPath.userCertificatesDir with user certificates,
                // and DownloadCertificate reuses any file already there under the same name.
                recipientCertPath = DownloadCertificate(recipientCertURI.AbsoluteUri, AppPath.userCertificatesDir);
            }

            // Paths are appended, not replaced, so several calls build up the recipient list for
            // one encryption.
            currentRecipientCertPath.Add(recipientCertPath);
            Logout.Write(logType.Info, "<:-- AddRecipientEnvironment");
        }

        /// <summary>
        /// Сбрасывает список получателей
        /// </summary>
        public void ClearRecipientEnvironment()
        {
            Logout.Write(logType.Info, "--:> ClearRecipientEnvironment");
            currentRecipientCertPath.Clear();
            Logout.Write(logType.Info, "<:-- ClearRecipientEnvironment");
        }

        /// <summary>
        /// Активирует личный сертификат пользователя
        /// </summary>
        /// <param name="userCertURI">Адрес (http или file) на файл сертификата пользователя</param>
        public void ActivateUserCertificate(System.Uri userCertURI, bool useAddUserCertificate)
        {
            Logout.Write(logType.Info, "--:> ActivateUserCertificate");
            //без сессии импорта сертификата не происходит в личное хранилище
            if (!SessionIsOpened)
            {
                throw new CryptographyServiceException("Сессия ключа должна быть открыта. ");
            }

            string userCertPath = "";
            // As for recipients, only http and https links are accepted, whatever the parameter
            // description says about file links.
            if (userCertURI.Scheme != "https" && userCertURI.Scheme != "http")
            {
                throw new CryptographyServiceException("Ссылка типа " + userCertURI.Scheme + " на сертификат не поддерживается.");
            }

            if (userCertURI.Scheme == "https" || userCertURI.Scheme == "http")
            {
                userCertPath = DownloadCertificate(userCertURI.AbsoluteUri, AppPath.userCertificatesDir);
            }

            // The certificate must match the key in the container OpenSession stored; a
            // certificate for another container is rejected with BadPsePathException before
            // anything is registered.
            bool matched = CryptManager.CheckMatchCertificateAndKeys(userCertPath, validPSEDirectory, validPsePassword);
            if (!matched)
            {
                throw new BadPsePathException("В папке контейнера не обнаружено ключа, соответствующего сертификату пользователя. ");
            }

            // useAddUserCertificate only controls registration with the manager;
            // currentSenderCertPath is set either way, so signing uses the certificate even when
            // it was not added.
            if (useAddUserCertificate)
            {
                CryptManager.AddUserCertificate(userCertPath);
            }
            currentSenderCertPath = userCertPath;
            Logout.Write(logType.Info, "<:-- ActivateUserCertificate");
        }

        /// <summary>
        /// Криптографическая обработка данных 
        /// </summary>
        /// <param name="preprocessUseSign">Задействовать удаление подписи</param>
        /// <param name="preprocessUseCrypt">Задействовать дешифрование</param>
        /// <param name="preprocessUseCompress">Задействовать декомпрессию</param>
        /// <param name="preprocessCompressAlg">Алгоритм для декомпрессии: zip или gzip</param>
        /// <param name="text">Текст для обработки</param>
        /// <param name="inputFormatBASE64">Текст предварительно закодирован base64</param>
        /// <param name="sourceURI">Местоположение обрабатываемого файла</param>
        /// <param name="targetURI">Назначение обработанного файла</param>
        /// <param name="targetSignURI">Назначение обработанного файла подписи</param>
        /// <param name="targetFileName">Имя файла после сохранения</param>
        /// <param name="archiveFileName">(если архив) Имя архива</param>
        /// <param name="useSign">Подпись должна быть создана в процессе обработки</param>
        /// <param name="useSeparateSign">Подпись должна быть вложена</param>
        /// <param name="useAttrSign">Подпись должна включать сертификат вычислителя</param>
        /// <param name="useCrypt">Данные должны быть зашифрованы в процессе обработки</param>
        /// <param name="useCompress">Данные должны быть заархивированы</param>
        /// <param name="compressAlg">Алгоритм архивирования: zip или gzip</param>
        /// <returns>Массив ответов</returns>
        public Dictionary<string, object> MultiSyncDataProcess(bool preprocessUseSign, bool preprocessUseCrypt, bool preprocessUseCompress, string preprocessCompressAlg, string text, bool inputFormatBASE64, System.Uri sourceURI, System.Uri targetURI, System.Uri targetSignURI, string targetFileName, string archiveFileName, bool useSign, bool useSeparateSign, bool useAttrSign, bool useCrypt, bool useCompress, string compressAlg)
        {
            Logout.Write(logType.Info, "--:> MultiSyncDataProcess");
            // Only sourceURI and targetURI are required here; targetSignURI is used later only
            // when a detached signature is produced.
            if (sourceURI == null || targetURI == null)
            {
                throw new CryptographyServiceException("Неприемлемые URL данных или имя файла в архиве.");
            }

            // Signing, encryption and decryption need an open key session, while compression,
            // signature removal and plain copying do not.
            if ((useSign || preprocessUseCrypt || useCrypt) && !SessionIsOpened)
            {
                throw new CryptographyServiceException("Сессия ключа должна быть открыта.");
            }

            if (useSign && string.IsNullOrEmpty(currentSenderCertPath))
            {
                throw new CryptographyServiceException("Для операции подписания необходима активация пользовательского сертификата.");
            }

            // Encryption needs at least one recipient from AddRecipientEnvironment; decryption
            // below instead requires the sender certificate set by ActivateUserCertificate.
            if (useCrypt && currentRecipientCertPath.Count <= 0)
            {
                throw new CryptographyServiceException("Для операций шифрования необходима активация криптоокружения получателя и отправителя.");
            }

            if (preprocessUseCrypt && string.IsNullOrEmpty(currentSenderCertPath))
            {
                throw new CryptographyServiceException("Для операций дешифрования необходим сертификат получателя.");
            }

            Dictionary<string, object> response = new Dictionary<string, object>();
            // Every source first lands in this one temporary file; for text it is the data itself,
            // for other sources it is the input to ExtractData.
            string tempfilepath = IOManager.GetTempFilePath();
            Dictionary<string, object> dataPathList = new Dictionary<string, object>();

            // загружаем данные или устанавливаем данные из строки
            if (sourceURI.Scheme == "text")
            {
                // With inputFormatBASE64 the bytes decoded from base64 are read as UTF-8 text; any
                // decoding error is wrapped in CryptographyServiceException.
                if (inputFormatBASE64)
                {
                    try
                    {
                        // текст преобразован в кодировку base64, после передачи обратно получаем текст
                        text = Encoding.UTF8.GetString(Convert.FromBase64String(text));
                    }
                    catch (Exception ex)
                    {
                        throw new CryptographyServiceException("Ошибка при попытке форматировать строку base64 в текст", ex);
                    }
                }
                File.WriteAllText(tempfilepath, text, Encoding.UTF8);
                // Text sources get a generated GUID.txt name when none is given, and they skip
                // ExtractData, so the preprocess flags have no effect on them.
                if (string.IsNullOrEmpty(targetFileName))
                {
                    targetFileName = Guid.NewGuid().ToString() + ".txt";
                }
                dataPathList.Add(targetFileName, tempfilepath);
            }
            else
            {
                //« ЭТАП УСТАНОВКИ ЧИСТЫХ ДАННЫХ»
                string datafilename = "";
                if (sourceURI.Scheme == "https" || sourceURI.Scheme == "http")
                {
                    NetworkManager.DownloadData(sourceURI, tempfilepath);
                    // For a download the name comes from targetFileName or, when that is empty,
                    // from NetworkManager.lastFileName after the download; it is written back to
                    // targetFileName so ProcessData saves under it.
                    datafilename = targetFileName = (string.IsNullOrEmpty(targetFileName) ? NetworkManager.lastFileName : targetFileName);
                }
                if (sourceURI.Scheme == "file")
                {
                    if (!File.Exists(sourceURI.LocalPath))
                    {
                        throw new CryptographyServiceException("Файл не найден: " + sourceURI.LocalPath);
                    }
                    File.Copy(sourceURI.LocalPath, tempfilepath, true);
                    // For a local file the chosen name goes only to datafilename; targetFileName
                    // stays empty, so a single result is later saved under a fresh GUID.dat name
                    // rather than this .temp one.
                    datafilename = (string.IsNullOrEmpty(targetFileName) ? Guid.NewGuid().ToString() + ".temp" : targetFileName);
                }
                //проверка пути назначения, если директории не существует обработка данных будет приостановлена
                if (targetURI.Scheme == "file")
                {
                    string targetDir = targetURI.LocalPath;
                    if (!Directory.Exists(targetDir))
                    {
                        throw new CryptographyServiceException("Путь назначения не найден: " + targetDir);
                    }
                }
                // Any other source scheme leaves datafilename empty, and it gets a generated .temp
                // name here.
                if (string.IsNullOrEmpty(datafilename))
                {
                    datafilename = Guid.NewGuid().ToString() + ".temp";
                }

                // ExtractData can turn one input into several files, e.g. a zip with three entries
                // yields three name/path pairs, each processed separately below.
                dataPathList = ExtractData(tempfilepath, datafilename, preprocessUseSign, preprocessUseCrypt, preprocessUseCompress, preprocessCompressAlg);
            }
            Logout.Write(logType.Debug, "Files to SyncProcess: " + dataPathList.Count);
            // An archive without entries yields an empty map and ends the call here.
            if (dataPathList.Count == 0)
            {
                throw new CryptographyServiceException("Не найдено файлов для операции SyncProcess");
            }
            // With several files, a file target becomes a subfolder named after targetFileName
            // without its extension, e.g. out\report.zip gives out\report; without a
            // targetFileName the files go into the target folder itself.
            if (dataPathList.Count > 1)
            {
                // The subfolder need not exist yet: ProcessData creates missing target folders,
                // while the existence check above covered only the original folder.
                if (targetURI.Scheme == "file")
                {
                    string targetDir = targetURI.LocalPath;
                    targetURI = new Uri(Path.Combine(targetDir, Path.GetFileNameWithoutExtension(targetFileName ?? "")));
                }
                // An HTTP target takes one file per call, so several extracted files end the call
                // here.
                if (targetURI.Scheme == "https" || targetURI.Scheme == "http")
                {
                    throw new CryptographyServiceException("Более одного файла для операции SyncProcess не допускается.");
                }
            }

            List<Dictionary<string, object>> separateProcess = new List<Dictionary<string, object>>();
            foreach (string targetName in dataPathList.Keys)
            {
                Dictionary<string, object> oneDataProcessResult = new Dictionary<string, object>();
                try
                {
                    // With several files each is saved under its own entry name; with one,
                    // targetFileName keeps the value chosen above, which may be empty.
                    if (dataPathList.Count > 1)
                    {
                        targetFileName = targetName;
                    }
                    Logout.Write(logType.Debug, "(Process file) " + targetFileName + " : " + dataPathList[targetName]);
                    //ЭТАП ОБРАБОТКИ ФАЙЛОВ

                    oneDataProcessResult = ProcessData(dataPathList[targetName].ToString(), targetURI, targetSignURI, targetFileName, archiveFileName, useSign, useSeparateSign, useAttrSign, useCompress, compressAlg, useCrypt, true);
                    // ProcessData was called with uploadData true, so the data file is always
                    // saved or uploaded even without signing, compression or encryption.
                    separateProcess.Add(oneDataProcessResult);
                }
                catch (CryptoLibraryNativeException ex)
                {
                    // Native errors are rethrown with their errorCode kept and other
                    // CryptographyException cases become CryptographyServiceException; either way
                    // the loop stops, and files already saved for earlier entries stay where they
                    // are.
                    throw new CryptoLibraryNativeException(ex.Message, ex.errorCode, ex);
                }
                catch (CryptographyException ex)
                {
                    throw new CryptographyServiceException(ex.Message, ex);
                }
            }
            // The response holds only processarray, one ProcessData result per file in the key
            // order of dataPathList.
            response.Add("processarray", separateProcess.ToArray());

            Logout.Write(logType.Info, "<:-- MultiSyncDataProcess");
            return response;
        }

        /// <summary>
        /// распаковка и/или дешифрование файла
        /// </summary>
        /// <param name="dataPath">Путь к файлу</param>
        /// <param name="preprocessRemoveSign">Снять подпись</param>
        /// <param name="preprocessUseCrypt">Расшифровать данные</param>
        /// <param name="preprocessUseCompress">Распаковать данные</param>
        /// <returns>Ассоциативный массив (имя файла, путь к файлу)</returns>
        private Dictionary<string, object> ExtractData(string dataPath, string targetFileName, bool preprocessRemoveSign, bool preprocessUseCrypt, bool preprocessUseCompress, string preprocessCompressAlg)
        {
            Logout.Write(logType.Info, "-:> ExtractData");
            // Without a name the data is called GUID.dat; the map starts with that single
            // name/path pair.
            string dataFilename = (string.IsNullOrEmpty(targetFileName) ? Guid.NewGuid().ToString() + ".dat" : targetFileName);
            Dictionary<string, object> filepath = new Dictionary<string, object>() { { dataFilename, dataPath } };

            bool removedSign = false;
            // Decryption runs first and replaces the entry's path with the decrypted file
            // DecryptData returns.
            if (preprocessUseCrypt)
            {
                dataPath = CryptManager.DecryptData(dataPath);
                filepath.Clear();
                filepath.Add(dataFilename, dataPath);
            }
            if (preprocessRemoveSign)
            {
                // A first attempt strips a signature wrapped around the whole file; its failure is
                // swallowed so the signature can instead be removed from each extracted file,
                // which covers data that was signed before it was compressed.
                try
                {
                    CryptManager.RemoveSign(dataPath);
                    removedSign = true;
                }
                catch { }
            }
            if (preprocessUseCompress)
            {
                // The entry is cleared because the archive itself is not returned; the extracted
                // files take its place.
                filepath.Clear();
                // Files are extracted into a folder under AppPath.Temp named after the archive,
                // e.g. C:\tmp\x.dat unpacks into AppPath.Temp\x, which Finalizate later removes.
                string workdir = Path.Combine(AppPath.Temp, Path.GetFileNameWithoutExtension(dataPath));
                if (string.IsNullOrEmpty(preprocessCompressAlg))
                {
                    // An empty algorithm name means zip; the switch matches names
                    // case-sensitively, so "ZIP" falls to the default and throws.
                    preprocessCompressAlg = "zip";
                }
                switch (preprocessCompressAlg)
                {
                    case "zip":
                        filepath = ZipManager.Decompress(dataPath, workdir, "", false);
                        break;
                    case "gzip":
                        // gzip holds a single stream, so the one extracted file keeps the name
                        // already chosen for the data.
                        string exfile = ZipManager.GZipDecompress(dataPath, workdir, dataFilename);
                        filepath.Add(dataFilename, exfile);
                        break;
                    default:
                        throw new CryptographyException("Декомпрессия файла алгоритмом " + preprocessCompressAlg + " не реализована");
                }
                // Outside debug mode the archive is deleted once unpacked; with Root.Debug set it
                // is left in place.
                if (!Root.Debug)
                {
                    IOManager.DeleteFile(dataPath);
                }
            }
            // The second pass runs only if the first failed, and calls RemoveSign on every
            // resulting file; errors here are not caught and end the extraction.
            if (preprocessRemoveSign && !removedSign)
            {
                foreach (string file in filepath.Values)
                {
                    CryptManager.RemoveSign(file);
                }
            }

            Logout.Write(logType.Info, "<:- ExtractData");
            return filepath;
        }

        /// <summary>
        /// подпись, шифрование и/или загрузка данных
        /// </summary>
        /// <param name="dataPath">Путь к файлу</param>
        /// <param name="targetURI">Назначение обработанного файла</param>
        /// <param name="targetSignURI">Назначение файла подписи</param>
        /// <param name="targetFileName">Имя файла при сохранении</param>
        /// <param name="archiveFileName">Имя файла после распаковки</param>
        /// <param name="useSign">Подписать данные</param>
        /// <param name="useSeparateSign">Отделить подпись</param>
        /// <param name="useAttrSign">Подписать вместе с материалом сформированной подписи</param>
        /// <param name="useCompress">Сжать</param>
        /// <param name="compressAlg">Алгоритм для компрессии: zip или gzip</param>
        /// <param name="useCrypt">Зашифровать</param>
        /// <param name="uploadData">Передать файл данных в место назначения</param>
        /// <returns>Ассоциативный массив ответов</returns>
        private Dictionary<string, object> ProcessData(string dataPath, System.Uri targetURI, System.Uri targetSignURI, string targetFileName, string archiveFileName, bool useSign, bool useSeparateSign, bool useAttrSign, bool useCompress, string compressAlg, bool useCrypt, bool uploadData)
        {
            Logout.Write(logType.Info, "-:> ProcessData");
            Dictionary<string, object> response = new Dictionary<string, object>();
            string datasignsourcefilepath = "";
            // One GUID goes into the headers of both the signature and the data upload of this
            // file.
            string guid = Guid.NewGuid().ToString();
            uint datafilechecksum;
            // The source checksum is taken before signing, compression or encryption change
            // dataPath, and is sent as SOURCECHECKSUM next to the checksum of the file actually
            // uploaded.
            uint srcfilechecksum = ZipManager.ComputeChecksum(dataPath);
            uint srcsignchecksum = 0;
            //электронная подпись
            if (useSign)
            {
                Logout.Write(logType.Info, String.Format(":> Sign file (Separate = {0})", useSeparateSign));
                // A detached signature goes to its own file while dataPath stays the unsigned
                // data; an attached one replaces dataPath with the signed file, which later steps
                // then compress and encrypt.
                if (useSeparateSign)
                {
                    datasignsourcefilepath = CryptManager.SignData(dataPath, currentSenderCertPath, true, useAttrSign);
                    srcsignchecksum = ZipManager.ComputeChecksum(datasignsourcefilepath);
                }
                else
                {
                    dataPath = CryptManager.SignData(dataPath, currentSenderCertPath, false, useAttrSign);
                }
                Logout.Write(logType.Info, String.Format("<: Sign file (Separate = {0})", useSeparateSign));
            }
            // datafilename is the name the data is saved or uploaded under; the zip entry name and
            // the .sgn upload name are derived from it.
            string datafilename = (string.IsNullOrEmpty(targetFileName) ? Guid.NewGuid().ToString() + ".dat" : targetFileName);
            //компрессия
            if (useCompress)
            {
                // The archive path is the current data path with its extension swapped for the
                // algorithm name, e.g. C:\tmp\a.dat with zip gives C:\tmp\a.zip.
                string preZipFile = Path.ChangeExtension(dataPath, compressAlg);
                if (string.IsNullOrEmpty(compressAlg))
                {
                    compressAlg = "zip";
                }
                switch (compressAlg)
                {
                    case "zip":
                        // Inside the zip the entry is named archiveFileName, or datafilename when
                        // that is empty.
                        archiveFileName = (string.IsNullOrEmpty(archiveFileName) ? datafilename : archiveFileName);
                        dataPath = ZipManager.CompressFile(dataPath, preZipFile, archiveFileName);
                        break;
                    case "gzip":
                        dataPath = ZipManager.GZipCompress(dataPath, preZipFile);
                        break;
                    default:
                        throw new CryptographyException("Сжатие файла алгоритмом " + compressAlg + " не реализовано");
                }
            }
            //шифрование
            if (useCrypt)
            {
                // Encryption is the last transform, so it covers the signed and compressed result,
                // for every recipient in currentRecipientCertPath.
                dataPath = CryptManager.EncryptData(dataPath, currentRecipientCertPath);
            }

            // The target scheme picks upload or local save; a scheme other than http, https or
            // file does neither and returns an empty response.
            if (targetURI.Scheme == "http" || targetURI.Scheme == "https")
            {
                //загрузка сертификата
                if (useSign & useSeparateSign)
                {
                    Logout.Write(logType.Info, ":> Upload sign file");
                    // The detached signature goes to targetSignURI, not targetURI, named after the
                    // data with .sgn, e.g. report.pdf gives report.sgn.
                    datafilechecksum = ZipManager.ComputeChecksum(datasignsourcefilepath);
                    var parameters = new NetworkParameters().AddHeaders(new Dictionary<NetworkHeaders, object>
                        {
                            {NetworkHeaders.GUID, guid},
                            {NetworkHeaders.DATATYPE, NetworkDataType.SIGN},
                            {NetworkHeaders.SOURCECHECKSUM, srcsignchecksum},
                            {NetworkHeaders.PROCESSEDCHECKSUM, datafilechecksum},
                            {NetworkHeaders.FILENAME, Path.GetFileNameWithoutExtension(datafilename) + ".sgn"}
                        });
                    Logout.Write(logType.Debug, String.Format("Sign file (exist: {0}) = {1}", File.Exists(datasignsourcefilepath), datasignsourcefilepath));
                    object uploadsignresponse = NetworkManager.UploadData(targetSignURI, datasignsourcefilepath, parameters);
                    response.Add("signfile", uploadsignresponse);
                    Logout.Write(logType.Info, "<: Upload sign file");
                }

                // Data is sent when uploadData or any transform applies; called from
                // MultiSyncDataProcess with uploadData true, this branch always runs.
                if ((useSign && !useSeparateSign) | useCrypt | useCompress | uploadData)
                {
                    Logout.Write(logType.Info, ":> Upload data file");
                    datafilechecksum = ZipManager.ComputeChecksum(dataPath);
                    var parameters = new NetworkParameters().AddHeaders(new Dictionary<NetworkHeaders, object>
                        {
                            {NetworkHeaders.GUID, guid},
                            {NetworkHeaders.DATATYPE, NetworkDataType.DATA},
                            {NetworkHeaders.SOURCECHECKSUM, srcfilechecksum},
                            {NetworkHeaders.PROCESSEDCHECKSUM, datafilechecksum},
                            {NetworkHeaders.FILENAME, datafilename}
                        });
                    Logout.Write(logType.Debug, String.Format("Data file (exist: {0}) = {1}", File.Exists(dataPath), dataPath));
                    object uploadresponse = NetworkManager.UploadData(targetURI, dataPath, parameters);
                    response.Add("datafile", uploadresponse);
                    Logout.Write(logType.Info, "<: Upload data file");
                }
            }

            if (targetURI.Scheme == "file")
            {
                // Locally the signature is moved into the folder of targetSignURI under
                // datafilename itself, not under a .sgn name.
                if (useSign & useSeparateSign)
                {
                    Logout.Write(logType.Info, ":> Save sign file");
                    //сохранение подписи
                    string dir = targetSignURI.LocalPath;
                    Dictionary<string, object> targetFile = new Dictionary<string, object>();

                    //если отсутствует директория назначения, то она будет создана
                    //использовать только после проверки
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // CombineInsideDirectory rejects names that would leave dir; the path MoveFile
                    // returns is the one the response reports.
                    string destinationFilepath = CombineInsideDirectory(dir, datafilename);
                    destinationFilepath = IOManager.MoveFile(datasignsourcefilepath, destinationFilepath);
                    targetFile.Add("filename", Path.GetFileNameWithoutExtension(destinationFilepath));
                    targetFile.Add("path", destinationFilepath);
                    targetFile.Add("dir", dir);
                    targetFile.Add("extension", Path.GetExtension(destinationFilepath));
                    response.Add("signfile", targetFile);
                    Logout.Write(logType.Info, "<: Save sign file");
                }

                if ((useSign && !useSeparateSign) | useCrypt | useCompress | uploadData)
                {
                    Logout.Write(logType.Info, ":> Save data file");
                    //сохранение данных
                    string dir = targetURI.LocalPath;
                    Dictionary<string, object> targetFile = new Dictionary<string, object>();

                    //если отсутствует директория назначения, то она будет создана
                    //использовать только после проверки
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // The data file gets the same containment check, and the response describes
                    // the path MoveFile returned.
                    string destinationFilepath = CombineInsideDirectory(dir, datafilename);
                    destinationFilepath = IOManager.MoveFile(dataPath, destinationFilepath);
                    targetFile.Add("filename", Path.GetFileNameWithoutExtension(destinationFilepath));
                    targetFile.Add("path", destinationFilepath);
                    targetFile.Add("dir", dir);
                    targetFile.Add("extension", Path.GetExtension(destinationFilepath));
                    response.Add("datafile", targetFile);
                    Logout.Write(logType.Info, "<: Save data file");
                }
            }
            Logout.Write(logType.Info, "<:- ProcessData");
            return response;
        }

        /// <summary>
        /// Формирует путь к файлу внутри указанной директории
        /// </summary>
        /// <param name="dir">Директория назначения</param>
        /// <param name="filename">Имя файла</param>
        /// <returns>Путь к файлу</returns>
        private static string CombineInsideDirectory(string dir, string filename)
        {
            // Both paths are made absolute so that '..' segments are resolved before the
            // comparison.
            string baseDir = Path.GetFullPath(dir);
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, filename));
            // The prefix always ends with a separator, so C:\out does not accept C:\outside\x;
            // with dir C:\out a name of ..\x.txt resolves to C:\x.txt and is rejected.
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographyServiceException("Недопустимое имя файла: " + filename);
            }
            // The returned path is built from the original dir and filename, not from the
            // normalized path checked above.
            return Path.Combine(dir, filename);
        }
    }
}
