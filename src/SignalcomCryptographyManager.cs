/*
 * Drives the native Signalcom library through CryptoLibraryNative for file-based work on a key
 * container (PSE) directory. That work covers creating the container and a certificate request,
 * activating key files, loading CA, CRL and user certificates, matching a certificate to a key,
 * and signing, encrypting and decrypting files. Initialize must load the library first.
 * ActivateKeys fills pseDirValidKeys with the key files the library accepted, and
 * CheckMatchCertificateAndKeys searches only those, remembering the matching key per certificate
 * in keyByCertPath. SignData and EncryptData also need a successful CA load and a successful CRL
 * load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace GalviNia
{
    public class SignalcomCryptographyManager : ICryptographyManager
    {
        /// <summary>
        /// Maps a PSE directory to the full paths of the .pem key files the library accepted in
        /// ActivateKeys. ClearKeys empties it together with the native key store.
        /// </summary>
        private Dictionary<string, List<string>> pseDirValidKeys = new Dictionary<string, List<string>>();
        /// <summary>
        /// Maps a certificate path to the file name, not the full path, of the key last found to
        /// match it. The name is joined with whatever directory the caller passes next time.
        /// </summary>
        private Dictionary<string, string> keyByCertPath { get; set; } = new Dictionary<string, string>();
        private uint genKeyFlag = 1;

        private string reqPostfix = ".request";
        private string signPostfix = ".sign";
        private string encPostfix = ".encrypt";
        private string decPostfix = ".decrypt";
        private string dataPostfix = ".data";

        private string masksPsePostfix = "masks.db3";
        private string mkPsePostfix = "mk.db3";
        private string kekPsePostfix = "kek.opq";
        private string randPsePostfix = "rand.opq";

        /// <summary>
        /// Set only after a successful CA or CRL load and read by CheckCryptState. None of the
        /// Clear methods reset them.
        /// </summary>
        private bool caIsLoad = false;
        private bool crlIsLoad = false;
        private bool userIsLoad = false;


        /// <summary>
        /// InitializeLibFile must run before InitializateItFirst. The type and name arguments are
        /// not used by this manager.
        /// </summary>
        public void Initialize(int type, string name, string libPath)
        {
            CryptoLibraryNative.InitializeLibFile(libPath);
            CryptoLibraryNative.InitializateItFirst();
        }

        public void Finalizate()
        {
            CryptoLibraryNative.Finalizate();
        }

        public bool CheckExistCryptBase(string pseDirectory)
        {
            if (string.IsNullOrEmpty(pseDirectory))
                throw new BadPsePathException("Не задан путь к криптоносителю.", null);

            // A directory counts as a container only when all four files exist. Any missing file
            // gives false, while a null or empty path throws.
            return File.Exists(Path.Combine(pseDirectory, this.masksPsePostfix)) &&
                   File.Exists(Path.Combine(pseDirectory, this.mkPsePostfix)) &&
                   File.Exists(Path.Combine(pseDirectory, this.kekPsePostfix)) &&
                   File.Exists(Path.Combine(pseDirectory, this.randPsePostfix));
        }

        public string GenerateCertificateRequest(string pseDirectory, string psePassword, CryptoLibraryDistinguishedInfo clientInfo, bool qualifiedCert, string subjectSignTool)
        {
            // Existence is checked before the native initialisation, so the code knows afterwards
            // whether a new container has to be created.
            bool isPseExist = this.CheckExistCryptBase(pseDirectory);
            try
            {
                if (string.IsNullOrEmpty(psePassword))
                    throw new CryptographyServiceException("Пароль не может быть пустым.", null);

                CryptoLibraryNative.Initializate(pseDirectory);

                if(!isPseExist)
                {
                    Logout.Write(logType.Debug, "Контейнер отстутствует. Будет создан новый.");
                    Directory.CreateDirectory(pseDirectory);
                    CryptoLibraryNative.GeneratePSE(pseDirectory, psePassword);
                }
            }
            catch (CryptoLibraryNativeException ex)
            {
                //partially generated pse
                if (ex.errorCode == 179)
                {
                    // The directory is deleted only when it is empty, so an existing container or
                    // other files survive a cancelled generation.
                    if (Directory.Exists(pseDirectory) && IOManager.DirIsEmpty(pseDirectory))
                    {
                        Directory.Delete(pseDirectory);
                    }
                    throw new CancelOperationException("Генерация контейнера отменена.", null);
                }
                else if(ex.errorCode == 180) 
                {
                    throw new CryptographyServiceException("Не удалось создать контейнер, в данной дириктории уже есть контейнер: " + pseDirectory + ".", null);
                }
                // Codes 179 and 180 get their own exceptions without the native cause. Any other
                // native code is wrapped with the native exception as the cause.
                throw new CryptographyException("Ошибка создания приватного ключа. ", ex);
            }

            try
            {
                // The key file name starts with a 14-digit local timestamp and then a GUID, so
                // names are unique and sort by creation time. The reverse sort in
                // CheckMatchCertificateAndKeys therefore tries newer keys first.
                string keyPsePath = DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString() + ".pem";
                string keyDestinationPath = Path.Combine(pseDirectory, keyPsePath);
                // The request is written to a temporary file, and its text, read back as
                // windows-1251, is what the caller receives.
                string requestPath = IOManager.GetTempFile(this.reqPostfix);

                CryptoLibraryNative.NewPSEKeysGeneration(
                    clientInfo,
                    false,
                    pseDirectory,
                    psePassword,
                    keyDestinationPath,
                    "",
                    requestPath,
                    qualifiedCert);

                return File.ReadAllText(requestPath, Encoding.GetEncoding("windows-1251"));
            }
            catch (CryptoLibraryNativeException ex)
            {
                //incorrect password
                if (ex.errorCode == 169)
                {
                    // Native code 169 becomes the wrong-password exception. Any other code keeps
                    // the native message.
                    throw new BadPsePasswordException("Введен не верный пароль от контейнера с ключами. ", null);
                }
                throw new CryptographyException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The file must exist before the native call, and userIsLoad is set only after that call
        /// succeeds.
        /// </summary>
        public void AddUserCertificate(string pCertificatePath)
        {
            if (!File.Exists(pCertificatePath))
            {
                throw new IllegalArgumentException("Пользовательский сертификат не найден: " + pCertificatePath);
            }
            try
            {
                CryptoLibraryNative.AddCertificate(pCertificatePath);
            }
            catch (CryptoLibraryNativeException ex)
            {
                throw new CryptographyException("Ошибка добавления CRL сертификата: ", ex);
            }
            userIsLoad = true;
        }

        //pseDirectory - дирректория с ключем
        public void ActivateKeys(string pseDirectory, string psePassword, bool clearLastKey = true)
        {
            Logout.Write(logType.Info, "**Activate keys**");
            // The container must exist and the password must be non-null. An empty password passes
            // this check.
            if (!CheckExistCryptBase(pseDirectory))
            {
                throw new BadPsePathException("В директории не найден криптоноситель: " + pseDirectory + ".", null);
            }
            if (psePassword == null)
            {
                throw new CryptographyException("Недопустимый пароль.", null);
            }

            try 
            {
                CryptoLibraryNative.Initializate(pseDirectory);
            }
            catch(CryptoLibraryNativeException ex) 
            {
                throw new CryptographyException("Не удалось инициализировать библиотеку signalcom. ", ex);
            }


            // Every .pem file in the container directory is a candidate key, including the ones
            // GenerateCertificateRequest writes there.
            var keyDirectoryFiles = Directory.EnumerateFiles(pseDirectory, "*.pem");

            if (!pseDirValidKeys.ContainsKey(pseDirectory)) 
            {
                pseDirValidKeys.Add(pseDirectory, new List<string>());
            }


            foreach (var keyPath in keyDirectoryFiles)
            {
                var outputKeyPassword = "";
                // Keys already accepted for this directory are skipped, so repeated calls only try
                // new files.
                if(!pseDirValidKeys[pseDirectory].Contains(keyPath)) 
                {
                    // Each key gets at most two tries: first with an empty key password, then with
                    // the container password if the library's last error code is 107. Any other
                    // error goes through IdentifyException and ends the call. If the second try
                    // also fails with 107, the loop ends and the key is left out.
                    for(int i = 0;i<2;i++) 
                    {
                        try
                        {
                            CryptoLibraryNative.AddPSEPrivateKey(pseDirectory, psePassword, keyPath, outputKeyPassword);
                            pseDirValidKeys[pseDirectory].Add(keyPath);
                            break;
                        }
                        catch (CryptoLibraryNativeException ex)
                        {
                            Logout.Write(logType.Warn, ex.Message);
                            if (CryptoLibraryNative.LastErrorCode == 107)
                            {
                                outputKeyPassword = psePassword;
                                continue;
                            }
                            throw IdentifyException("", ex);
                        }
                    }
                }
            }

            // Keys accepted in earlier calls also count, so this throws only when the directory
            // has no accepted key at all.
            if (!(pseDirValidKeys[pseDirectory].Count > 0))
            {
                throw new BadPsePathException("В директории не найдено подходящих ключей: " + pseDirectory + ".", null);
            }
        }
        
        /// <summary>
        /// Native errors from the add call are not converted here and reach the caller as thrown.
        /// The flag is set only if the call returns.
        /// </summary>
        public void AddCA(string pCAPath)
        {
            if (!File.Exists(pCAPath))
            {
                throw new IllegalArgumentException("Неприемлемый путь к CA сертификату: " + pCAPath);
            }
            CryptoLibraryNative.AddCA(pCAPath);
            caIsLoad = true;
        }

        public void AddCAs(string pCAsPath)
        {
            if (!Directory.Exists(pCAsPath))
            {
                throw new IllegalArgumentException("Неприемлемый путь к директории CA сертификатов: " + pCAsPath);
            }
            CryptoLibraryNative.AddCAs(pCAsPath);
            caIsLoad = true;
        }

        public void AddCRLs(string pCRLsPath)
        {
            if (!Directory.Exists(pCRLsPath))
            {
                throw new IllegalArgumentException("Неприемлемый путь к директории CRL сертификатов: " + pCRLsPath);
            }
            CryptoLibraryNative.AddCRLs(pCRLsPath);
            crlIsLoad = true;
        }

        public void AddCRL(string pCRLPath)
        {
            if (!File.Exists(pCRLPath))
            {
                throw new IllegalArgumentException("Неприемлемый путь к CRL сертификату: " + pCRLPath);
            }
            try
            {
                CryptoLibraryNative.AddCRL(pCRLPath);
            }
            catch (CryptoLibraryNativeException e)
            {
                throw IdentifyException("Ошибка добавления CRL сертификата", e);
            }
            crlIsLoad = true;
        }

        /// <summary>
        /// Clears the native CA, CRL, certificate and key stores and the accepted-key cache.
        /// keyByCertPath and the CA/CRL flags keep their values.
        /// </summary>
        public void ClearAll()
        {
            ClearACCertificates();
            ClearUserCertificates();
            ClearKeys();
        }

        public void ClearACCertificates()
        {
            ClearCA();
            ClearCRL();
        }

        public void ClearCA()
        {
            CryptoLibraryNative.ClearCAs();
        }

        public void ClearCRL()
        {
            CryptoLibraryNative.ClearCRLs();
        }

        public void ClearKeys()
        {
            pseDirValidKeys.Clear();
            CryptoLibraryNative.ClearPrivateKeys();
        }

        public void ClearUserCertificates()
        {
            CryptoLibraryNative.ClearCertificates();
        }

        public bool CheckMatchCertificateAndKeys(string certificatePath, string pseDirectory, string psePassword)
        {
            if (!File.Exists(certificatePath))
            {
                throw new CryptographyException("Сертификата по указанному пути не найдено.", null);
            }
            else if (!CheckExistCryptBase(pseDirectory))
            {
                throw new BadPsePathException("В директории не найден криптоноситель: " + pseDirectory + ".", null);
            }
            try
            {
                bool isMatch = false;
                // A cached key name is tried first, resolved against the pseDirectory given in
                // this call.
                string keyPath = keyByCertPath.ContainsKey(certificatePath) ? Path.Combine(pseDirectory,keyByCertPath[certificatePath]) : null;

                if(keyPath != null) 
                {
                    Logout.Write(logType.Debug, "----- [Cache] CheckCertAndPrivateKeyMatch ----->");
                    isMatch = CryptoLibraryNative.CheckCertAndPrivateKeyMatch(certificatePath, pseDirectory, psePassword, "", keyPath);
                    // Uses the same two-step password retry as ActivateKeys: an empty key password
                    // first, then the container password when the last error code is 107.
                    if(!isMatch && CryptoLibraryNative.LastErrorCode == 107) 
                    {
                        Logout.Write(logType.Debug, "Try key password = pse password");
                        isMatch = CryptoLibraryNative.CheckCertAndPrivateKeyMatch(certificatePath, pseDirectory, psePassword, psePassword, keyPath);
                    }
                    Logout.Write(logType.Debug, "<----- [Cache] CheckCertAndPrivateKeyMatch -----");
                    if(isMatch) 
                    {
                        Logout.Write(logType.Debug, "Result - SUCCESS");
                        return true;
                    }

                    Logout.Write(logType.Debug, "Result - FAILED");
                    // A cached key that no longer matches is evicted, and the full search below
                    // then runs.
                    keyByCertPath.Remove(certificatePath);
                }

                // Only keys that ActivateKeys accepted for this directory are searched. A
                // directory that was never activated returns false without a search.
                if (pseDirValidKeys.ContainsKey(pseDirectory))
                {
                    var keyFiles = pseDirValidKeys[pseDirectory];
                    List<string> outputKeyPasswords = new List<string>();
                    // Sort and Reverse act on the cached list itself, leaving it in descending
                    // name order. With timestamp-prefixed names, the newest key is tried first.
                    keyFiles.Sort();
                    keyFiles.Reverse();
                    for (int i = 0; i < keyFiles.Count; i++)
                    {
                        var keyPathTemp = keyFiles[i];
                        Logout.Write(logType.Debug, string.Format("----- [{0}/{1}] CheckCertAndPrivateKeyMatch ----->", i + 1, keyFiles.Count));
                        isMatch = CryptoLibraryNative.CheckCertAndPrivateKeyMatch(certificatePath, pseDirectory, psePassword, "", keyPathTemp);
                        if (!isMatch && CryptoLibraryNative.LastErrorCode == 107)
                        {
                            Logout.Write(logType.Warn, "(Error: 107) Try key password = pse password");
                            isMatch = CryptoLibraryNative.CheckCertAndPrivateKeyMatch(certificatePath, pseDirectory, psePassword, psePassword, keyPathTemp);
                        }
                        Logout.Write(logType.Debug, string.Format("<----- [{0}/{1}] CheckCertAndPrivateKeyMatch -----", i + 1, keyFiles.Count));
                        if (isMatch)
                        {
                            Logout.Write(logType.Debug, "Result - SUCCESS");
                            // Only the file name is cached. The certificate is never in the
                            // dictionary at this point, because any stale entry was evicted above,
                            // so Add cannot meet a duplicate.
                            keyByCertPath.Add(certificatePath, Path.GetFileName(keyPathTemp));
                            return true;
                        }
                    }
                }

                Logout.Write(logType.Debug, "Result - FAILED");
                return false;
            }
            catch (CryptoLibraryNativeException ex)
            {
                throw IdentifyException("Ошибка при проверке на соответствие, сертификата с приватным ключом", ex);
            }
        }

        //specialMessage - сообщение об ошибке
        private void CheckCryptState(string specialMessage)
        {
            // A CA load and a CRL load must both have succeeded at some point on this instance.
            // Otherwise the caller's message is thrown.
            if (!caIsLoad || !crlIsLoad)
            {
                throw new CryptographyException(specialMessage, null);
            }
        }

        public string SignData(string dataPath, string userCertPath, bool useSeparateSign, bool useAttrSign)
        {
            if (!File.Exists(dataPath))
            {
                throw new CryptographyException("Для операции подписания, не найден файл: " + dataPath, null);
            }
            if (!File.Exists(userCertPath))
            {
                throw new CryptographyException("По указанному пути пользовательского сертификата не найдено.", null);
            }

            CheckCryptState("Операция подписания требует активации CA, CRL.");

            string destinationPath;
            // A detached signature goes to the data path with its extension replaced by .sign.
            // Otherwise the data file itself is signed in place.
            if (useSeparateSign)
            {
                destinationPath = Path.ChangeExtension(dataPath, this.signPostfix);
            }
            else
            {
                // While the data file is busy, the loop waits one second per pass, for up to ten
                // passes. On the third busy pass the file is copied to a temporary file, and that
                // copy becomes the file that is signed and returned, so the caller may get back a
                // path other than dataPath.
                for (int i = 0; i < 10; i++)
                {
                    bool fileIsBusy = IOManager.FileIsBusy(dataPath);
                    if (fileIsBusy)
                    {
                        Logout.Write(logType.Debug, string.Format("Файл занят - {0}. Ожидание {1} сек.", dataPath, i + 1));
                        Thread.Sleep(1000);
                        if (i == 2)
                        {
                            //пробуем взять копию файла
                            var tempDataPath = IOManager.GetTempFilePath();
                            var byteData = File.ReadAllBytes(dataPath);
                            using (FileStream SourceStream = File.Create(tempDataPath))
                            {
                                SourceStream.Write(byteData, 0, byteData.Length);
                            }
                            dataPath = tempDataPath;
                        }
                        if (i >= 40)
                        {
                            throw new IOManagerException($"Невозможно выполнить операцию, файл ({dataPath}) занят другим процессом.", null);
                        }

                    }
                    else
                    {
                        break;
                    }
                }
                destinationPath = dataPath;
            }
            try
            {
                CryptoLibraryNative.Sign(dataPath, destinationPath, new string[] { userCertPath }, useAttrSign, useAttrSign);
            }
            catch (CryptoLibraryNativeException ex)
            {
                throw IdentifyException("Не удалось подписать файл. ", ex);
            }
            // Returns where the signature ended up: the .sign file, the original data file, or the
            // temporary copy.
            return destinationPath;
        }

        public void RemoveSign(string pDataPath)
        {
            if (!File.Exists(pDataPath))
            {
                throw new CryptographyException("Указанного для удаления подписи файла не найдено", null);
            }
            try
            {
                // Works on the given file in place, with no CA/CRL check.
                CryptoLibraryNative.RemoveSign(pDataPath);
            }
            catch (CryptoLibraryNativeException ex)
            {
                throw IdentifyException("Не удалось удалить подпись файла. ", ex);
            }
        }

        public string EncryptData(string dataPath, List<string> recipientCertPaths)
        {
            if (!File.Exists(dataPath))
            {
                throw new CryptographyException("По указанному пути не найден файл источник данных.", null);
            }
            // Every recipient certificate must exist before anything is encrypted. An empty list
            // passes this check.
            foreach (var currentCertPath in recipientCertPaths)
            {
                if (!File.Exists(currentCertPath))
                {
                    throw new CryptographyException("По указанному пути сертификата получателя не найдено.", null);
                }
            }
            CheckCryptState("Операция шифрования требует активации CA, CRL.");

            // Example: C:\in\data.xml becomes C:\in\data.encrypt, so two inputs that differ only
            // by extension share one output path.
            var destinationFilePath = Path.ChangeExtension(dataPath, this.encPostfix);

            try
            {
                CryptoLibraryNative.Encrypt(dataPath, destinationFilePath, recipientCertPaths);
            }
            catch (CryptoLibraryNativeException ex)
            {
                throw IdentifyException("Ошибка при попытке зашифровать файл. ", ex);
            }

            return destinationFilePath;
        }

        /// <summary>
        /// No CA/CRL check is made. The output replaces the extension with .decrypt, so
        /// data.encrypt becomes data.decrypt.
        /// </summary>
        public string DecryptData(string dataPath)
        {
            if (!File.Exists(dataPath))
            {
                throw new CryptographyException("По указанному пути не найден файл источник данных", null);
            }

            var destinationFilePath = Path.ChangeExtension(dataPath, this.decPostfix);

            try
            {
                CryptoLibraryNative.Decrypt(dataPath, destinationFilePath);
            }
            catch (CryptoLibraryNativeException ex)
            {
                throw IdentifyException("Ошибка при попытке расшифровать файл", ex);
            }

            return destinationFilePath;
        }

        /// <summary>
        /// Code 179 becomes CancelOperationException and code 169 becomes BadPsePasswordException,
        /// each with its own fixed text instead of msg. Every other code becomes
        /// CryptographyException with msg. The native exception is kept as the inner exception in
        /// all three cases.
        /// </summary>
        private static Exception IdentifyException(string msg, CryptoLibraryNativeException ex)
        {
            //Действие отменено пользователем
            if (ex.errorCode == 179) 
            {
                return new CancelOperationException("Операция отменена пользователем. ", ex);
            }
            //incorrect password
            else if (ex.errorCode == 169)
            {
                return new BadPsePasswordException("Введен не верный пароль от контейнера с ключами.", ex);
            }
            else
            {
                return new CryptographyException(msg, ex);
            }
        }
    }
}
