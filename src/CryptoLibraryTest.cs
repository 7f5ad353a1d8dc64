/*
 * Runs end-to-end checks of the native crypto wrapper against fixed files under one test directory
 * and writes progress and results into a single log file. Each public test follows the same
 * sequence: InitializateService brings up the bridge and native library, and the test loads a
 * private key from a key container. It then optionally loads CA certificates and revocation lists,
 * performs the operation, calls Finalizate, and logs a passed or FAILED line. Success is judged
 * from return values, the exception outcome, or MD5 comparisons of library output files against
 * the source data. Most tests catch CryptoLibraryNativeException and log it, so a library error
 * ends that test without a result line. BadPasswordTest catches any exception, since there an
 * error is the expected outcome.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace GalviNia
{
    public class CryptoLibraryTest
    {
        /// <summary>
        /// Both log fields are static and computed once when the type is first used. Every test run
        /// in one process therefore appends to the same timestamped file, whose name goes down to
        /// hundredths of a second.
        /// </summary>
        static string logPath = Path.Combine(AppPath.Root, ".testlog");
        static string logFileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss_ff") + ".txt";

        /// <summary>
        /// All input and output paths derive from this root. The outfiles folder receives
        /// signature, encrypted and decrypted data, and .newKey holds the containers generated by
        /// NewRequestTest.
        /// </summary>
        private static string testPath = "C:\\Users\\User\\Desktop\\Projects\\trunk\\nmh\\host\\galviNiaTest";
        private static string outfilesPath = Path.Combine(testPath, "outfiles");
        private static string signerCaPath = Path.Combine(testPath, "certificates", "ca");
        /// <summary>
        /// Passed as the container password for both psePath and newPSEPath. keyPassword is passed
        /// alongside it as a separate argument.
        /// </summary>
        private static string psePassword = "PSE_PASSWORD";
        private static string keyPassword = "";
        private static string psePath = Path.Combine(testPath, "key");
        private static string keyPath = Path.Combine(psePath, "20191226173034d1419b2c-57a9-4f3e-97c7-b8a2ef164155.pem");
        private static string sourceDataPath = Path.Combine(testPath, "testdata.txt");
        private static string recipient1CertPath = Path.Combine(testPath, "certificates", "recipient1.cer");
        private static string recipient2CertPath = Path.Combine(testPath, "certificates", "recipient2.cer");
        private static string newPSEPath = Path.Combine(testPath, ".newKey");
        private static string newKeyPath = Path.Combine(newPSEPath, "001.pem");
        private static string newKeyPath2 = Path.Combine(newPSEPath, "002.pem");
        private static string newRequestPath = Path.Combine(newPSEPath, "001.req");
        private static string newRequestPath2 = Path.Combine(newPSEPath, "002.req");
        /// <summary>
        /// Passed as the key password argument for both key generations in NewRequestTest, so that
        /// argument is null there.
        /// </summary>
        private static string newKeyPassword = null;

        private static string signerCertPath = Path.Combine(testPath, "certificates", "certificate.cer");
        private static string signerCACert1 = Path.Combine(signerCaPath, "certificate_ca0.cer");
        private static string signerCACert2 = Path.Combine(signerCaPath, "certificate_ca1.cer");
        private static string signerCRLCert1 = Path.Combine(signerCaPath, "certificate_ca0.crl");
        private static string signerCRLCert2 = Path.Combine(signerCaPath, "certificate_ca1.crl");
        private static string signatureRemovedPath = Path.Combine(outfilesPath, "removedsigndata.txt");
        private static string signaturePath = Path.Combine(outfilesPath, "signdata.txt");

        private static string encryptedDataPath = Path.Combine(outfilesPath, "encdata.txt");
        /// <summary>
        /// Points to the same certificate file as signerCertPath. DataEncryptTest encrypts to it,
        /// then checks it against the loaded private key before decrypting.
        /// </summary>
        private static string recipientSelfCertPath = Path.Combine(testPath, "certificates", "certificate.cer");
        private static string decryptedDataPath = Path.Combine(outfilesPath, "decdata.txt");

        /// <summary>
        /// Runs the bridge initialization, then InitializateItFirst, then Initializate, logging
        /// each in turn. Every test calls it before any key or certificate call.
        /// </summary>
        private static void InitializateService()
        {

            CryptoLibraryBridge.Initialize(null);
            Logout.Write(logType.Debug, "(Test) InitializeCommands - complete", logPath, logFileName);


            CryptoLibraryNative.InitializateItFirst();
            Logout.Write(logType.Debug, "(Test) InitializateItFirst - complete", logPath, logFileName);


            CryptoLibraryNative.Initializate(null);
            Logout.Write(logType.Debug, "(Test) Initializate - complete", logPath, logFileName);
        }

        private static void Finalizate()
        {
            CryptoLibraryNative.Finalizate();
            Logout.Write(logType.Debug, "(Test) Finalizate - complete", logPath, logFileName);
        }

        /// <summary>
        /// Supplies a wrong container password ("00"); reaching the FAILED line means the library
        /// accepted it. An exception of any type is the expected outcome and is logged at Debug
        /// level as completion, so this test never logs a passed line.
        /// </summary>
        public static void BadPasswordTest()
        {
            try
            {
                Logout.Write(logType.Info, "--> BadPasswordTest start", logPath, logFileName);

                // Инициализация библиотеки
                InitializateService();


                // добавление ключей
                CryptoLibraryNative.AddPSEPrivateKey(psePath, "00", keyPath, keyPassword);
                Logout.Write(logType.Debug, "(Test) AddPSEPrivateKey - complete", logPath, logFileName);


                // deinitialize
                Finalizate();
                Logout.Write(logType.Info, "<-- BadPasswordTest result: [Test FAILED] the wrong password was accepted", logPath, logFileName);
            }
            catch (Exception e)
            {
                Logout.Write(logType.Debug, "BadPasswordTest - complete: " + Environment.NewLine + e.ToString(), logPath, logFileName);
            }
        }


        /// <summary>
        /// Same steps with the correct password. Only CryptoLibraryNativeException is caught, so
        /// other exception types propagate to the caller.
        /// </summary>
        public static void GoodPasswordTest()
        {
            try
            {
                Logout.Write(logType.Info, "--> GoodPasswordTest start", logPath, logFileName);

                // Инициализация библиотеки
                InitializateService();


                // добавление ключей
                CryptoLibraryNative.AddPSEPrivateKey(psePath, psePassword, keyPath, keyPassword);
                Logout.Write(logType.Debug, "(Test) AddPSEPrivateKey - complete", logPath, logFileName);


                // deinitialize
                Finalizate();
                Logout.Write(logType.Info, "<-- GoodPasswordTest result: [Test passed]", logPath, logFileName);
            }
            catch (CryptoLibraryNativeException e)
            {
                Logout.Write(logType.Error, "GoodPasswordTest: " + Environment.NewLine + e.ToString(), logPath, logFileName);
            }
        }



        /// <summary>
        /// Signs in detached and attached form and verifies each, checks that a wrong certificate
        /// is rejected, then strips the signature and compares the data. The final result combines
        /// four of these outcomes.
        /// </summary>
        public static void DataSignTest()
        {
            try
            {
                Logout.Write(logType.Info, "--> DataSignTest start", logPath, logFileName);

                // Инициализация библиотеки
                InitializateService();


                // добавление ключей
                CryptoLibraryNative.AddPSEPrivateKey(psePath, psePassword, keyPath, keyPassword);
                Logout.Write(logType.Debug, "(Test) AddPSEPrivateKey - complete", logPath, logFileName);



                // проверка соответствия ключа и сертификата
                bool checkCertAndPrivateKeyMatchResult = CryptoLibraryNative.CheckCertAndPrivateKeyMatch(signerCertPath, psePath, psePassword, keyPassword, keyPath);
                Logout.Write(logType.Debug, string.Format("(Test) CheckCertAndPrivateKeyMatch result = {0}", checkCertAndPrivateKeyMatchResult), logPath, logFileName);
                // A mismatch only logs the library's last error code. The test continues, and the
                // mismatch does not count toward the final result.
                if (!checkCertAndPrivateKeyMatchResult) { LogLastError(); }


                // добавление корневых сертификатов 
                CryptoLibraryNative.AddCA(signerCACert1);
                Logout.Write(logType.Debug, "(Test) AddCA (signerCACert1) - complete", logPath, logFileName);
                CryptoLibraryNative.AddCA(signerCACert2);
                Logout.Write(logType.Debug, "(Test) AddCA  (signerCACert2) - complete", logPath, logFileName);

                // добавление списков
                CryptoLibraryNative.AddCRL(signerCRLCert1);
                Logout.Write(logType.Debug, "(Test) AddCRL (signerCRLCert1) - complete", logPath, logFileName);
                CryptoLibraryNative.AddCRL(signerCRLCert2);
                Logout.Write(logType.Debug, "(Test) AddCRL  (signerCRLCert2) - complete", logPath, logFileName);




                // Отделенная подпись
                CryptoLibraryNative.Sign(sourceDataPath, signaturePath, new string[] { signerCertPath }, true, true);
                Logout.Write(logType.Debug, "(Test) Sign (Detached) - complete", logPath, logFileName);


                // Проверка отделенной подписи
                bool isCorrect = CryptoLibraryNative.CheckSign(sourceDataPath, signaturePath, new string[] { signerCertPath });
                if (isCorrect) { Logout.Write(logType.Debug, "(Test) CheckSign (Detached) - true", logPath, logFileName); }
                else { Logout.Write(logType.Warn, "(Test) CheckSign (Detached) - false", logPath, logFileName); }


                // Проверка отделенной подписи с неправильным сертификатом
                bool isBad = CryptoLibraryNative.CheckSign(sourceDataPath, signaturePath, new string[] { recipient1CertPath });
                if (!isBad) { Logout.Write(logType.Debug, "(Test) CheckSign (Detached) wrong certificate - false (success)", logPath, logFileName); } // проверка прошла успешно
                else { Logout.Write(logType.Warn, "(Test) CheckSign (Detached) wrong certificate - true (FAILED)", logPath, logFileName); }


                // Присоединённая подпись


                if (File.Exists(signaturePath)) { File.Delete(signaturePath); } // Удаление старого файла с подписью
                File.Copy(sourceDataPath, signaturePath);
                CryptoLibraryNative.Sign(signaturePath, signaturePath, new string[] { signerCertPath }, true, true);
                Logout.Write(logType.Debug, "(Test) Sign (Attached) - complete", logPath, logFileName);


                // Проверка присоединённой подписи
                bool isCorrectAttached = CryptoLibraryNative.CheckSign(signaturePath, signaturePath, new string[] { signerCertPath });
                if (isCorrectAttached) { Logout.Write(logType.Debug, "(Test) CheckSign (Attached) - true", logPath, logFileName); }
                else { Logout.Write(logType.Debug, "(Test) CheckSign (Attached) - false", logPath, logFileName); }


                // удаление подписи
                File.Copy(signaturePath, signatureRemovedPath, true);
                CryptoLibraryNative.RemoveSign(signatureRemovedPath);
                Logout.Write(logType.Debug, "(Test) RemoveSign - complete", logPath, logFileName);

                // Проверка, что подпись корректно удалена
                string hashActualFile = getMD5Hash(sourceDataPath);
                string hashDecryptedFile = getMD5Hash(signatureRemovedPath);
                if (hashActualFile == hashDecryptedFile) { Logout.Write(logType.Debug, "The files matched", logPath, logFileName); }
                else { Logout.Write(logType.Debug, "TEST FAILED! The files didn't match.", logPath, logFileName); }

                // deinitialize
                Finalizate();
                // Correct detached and attached checks, a rejected wrong certificate and equal
                // hashes give passed; any one of them differing gives FAILED. The
                // key-and-certificate match checked at the start is not part of it.
                bool passed = isCorrect && !isBad && isCorrectAttached && hashActualFile == hashDecryptedFile;
                Logout.Write(logType.Info, "<-- DataSignTest result: [Test " + (passed ? "passed" : "FAILED") + "]", logPath, logFileName);
            }
            catch (CryptoLibraryNativeException e)
            {
                Logout.Write(logType.Error, "DataSignTest: " + Environment.NewLine + e.ToString(), logPath, logFileName);
            }
        }

        /// <summary>
        /// Loads CAs and CRLs by directory rather than file by file and encrypts the source to one
        /// certificate. After decrypting, it judges the result only by whether the source and
        /// decrypted files have equal MD5 hashes.
        /// </summary>
        public static void DataEncryptTest()
        {
            try
            {
                Logout.Write(logType.Info, "--> DataEncryptTest start", logPath, logFileName);

                // Инициализация библиотеки
                InitializateService();


                CryptoLibraryNative.AddPSEPrivateKey(psePath, psePassword, keyPath, keyPassword);
                Logout.Write(logType.Debug, "(Test) AddPSEPrivateKey - complete", logPath, logFileName);


                CryptoLibraryNative.AddCAs(signerCaPath);
                Logout.Write(logType.Debug, "(Test) AddCAs (signerCaPath) - complete", logPath, logFileName);


                CryptoLibraryNative.AddCRLs(signerCaPath);
                Logout.Write(logType.Debug, "(Test) AddCRLs (signerCaPath) - complete", logPath, logFileName);


                CryptoLibraryNative.Encrypt(sourceDataPath, encryptedDataPath, new List<string> { recipientSelfCertPath });
                Logout.Write(logType.Debug, "(Test) Encrypt - complete", logPath, logFileName);


                // The result is only logged; a mismatch neither stops the test nor changes its
                // result.
                bool checkCertAndPrivateKeyMatchResult = CryptoLibraryNative.CheckCertAndPrivateKeyMatch(recipientSelfCertPath, psePath, psePassword, keyPassword, keyPath);
                if (checkCertAndPrivateKeyMatchResult) { Logout.Write(logType.Debug, "(Test) CheckCertAndPrivateKeyMatch - success", logPath, logFileName); }
                else { Logout.Write(logType.Debug, string.Format("(Test) CheckCertAndPrivateKeyMatch result = [{0}]", checkCertAndPrivateKeyMatchResult), logPath, logFileName); }


                CryptoLibraryNative.AddCertificate(recipientSelfCertPath);
                Logout.Write(logType.Debug, "(Test) AddCertificate - complete", logPath, logFileName);


                CryptoLibraryNative.Decrypt(encryptedDataPath, decryptedDataPath);
                Logout.Write(logType.Debug, "(Test) Decrypt - complete", logPath, logFileName);


                // deinitialize
                Finalizate();

                // Проверка целостности
                string hashActualFile = getMD5Hash(sourceDataPath);
                string hashDecryptedFile = getMD5Hash(decryptedDataPath);
                Logout.Write(logType.Debug, "(Test) Comparing file hashes. Source file " + hashActualFile + " : Decrypt file " + hashDecryptedFile, logPath, logFileName);
                if (hashActualFile == hashDecryptedFile)
                {
                    Logout.Write(logType.Debug, "The files matched", logPath, logFileName);
                    Logout.Write(logType.Info, "<-- DataEncryptTest result: [Test passed]", logPath, logFileName);
                }
                else
                {
                    Logout.Write(logType.Debug, "The files didn't match!", logPath, logFileName);
                    Logout.Write(logType.Info, "<-- DataEncryptTest result: [Test FAILED]", logPath, logFileName);
                }
            }
            catch (CryptoLibraryNativeException e)
            {
                Logout.Write(logType.Error, "DataEncryptTest: " + Environment.NewLine + e.ToString(), logPath, logFileName);
            }
        }

        /// <summary>
        /// Both key and request pairs live in newPSEPath. The two clearContainer calls empty it of
        /// container files and both pairs before GeneratePSE creates it again.
        /// </summary>
        public static void NewRequestTest()
        {
            try
            {
                Logout.Write(logType.Info, "--> NewRequestTest start", logPath, logFileName);

                // подготовка контейнера 1
                clearContainer(newPSEPath, newKeyPath, newRequestPath);

                // подготовка контейнера 2
                clearContainer(newPSEPath, newKeyPath2, newRequestPath2);

                // Инициализация библиотеки
                InitializateService();


                CryptoLibraryNative.GeneratePSE(newPSEPath, psePassword);
                Logout.Write(logType.Debug, "(Test) GeneratePSE - complete", logPath, logFileName);


                // The first generation passes true for both flags and the second passes false; the
                // log lines label these as new and existing container. Both use the same container
                // password and newKeyPassword.
                CryptoLibraryNative.NewPSEKeysGeneration(getUserTestInfo("Запрос 1"), true, newPSEPath, psePassword,
                    newKeyPath, newKeyPassword, newRequestPath, true);
                Logout.Write(logType.Debug, "(Test) NewPSEKeysGeneration(new container) - complete", logPath, logFileName);


                CryptoLibraryNative.NewPSEKeysGeneration(getUserTestInfo("Запрос 2"), false, newPSEPath, psePassword,
                    newKeyPath2, newKeyPassword, newRequestPath2, false);
                Logout.Write(logType.Debug, "(Test) NewPSEKeysGeneration(existing container) - complete", logPath, logFileName);


                Finalizate();


                // Passed is logged whenever no CryptoLibraryNativeException was thrown; the
                // generated files are not inspected.
                Logout.Write(logType.Info, "<-- NewRequestTest result: [Test passed]", logPath, logFileName);
            }
            catch (CryptoLibraryNativeException e)
            {
                Logout.Write(logType.Error, "NewRequestTest: " + Environment.NewLine + e.ToString(), logPath, logFileName);
            }
        }

        /// <summary>
        /// Reads the native library's last error code. It is called only when the
        /// key-and-certificate match fails in DataSignTest.
        /// </summary>
        private static void LogLastError()
        {
            int errorCode = CryptoLibraryNative.LastErrorCode;
            Logout.Write(logType.Info, string.Format("(Test) Last error code: {0}", errorCode), logPath, logFileName);
        }


        /// <summary>
        /// Builds a fixed subject record for certificate requests in which only CommonName varies,
        /// so the two requests in NewRequestTest differ by name. Empty strings mark optional
        /// fields, and per the field comments OGRNIP stays empty because OGRN is filled.
        /// </summary>
        public static CryptoLibraryDistinguishedInfo getUserTestInfo(string commonName = "Запрос 1")
        {
            CryptoLibraryDistinguishedInfo info = new CryptoLibraryDistinguishedInfo();
            info.CommonName = commonName;                               // Common Name
            info.Country = "RU";                                        // Country
            info.EmailAddress = "email@email.example";                  // Email
            info.Locality = "г. Кемерово";                              // Locality
            info.Organization = "ООО \"Ромашка\"";                      // Organization
            info.OrganizationalUnit = "Подразделение 1";                // Organizational Unit
            info.Title = "Должность";                                   // Title
            info.StateOrProvince = "42 Кемеровская область";            // State Or Province
            info.INN = "001234567890";                                  // INN
            info.KPFSS = "";                                            // КПФСС (НЕОБЯЗАТЕЛЬНЫЙ)
            info.RNSFSS = "";                                           // РНСФСС (НЕОБЯЗАТЕЛЬНЫЙ)
            info.OGRN = "1234567890123";                                // OGRN (ОГРН юридического лица)
            info.OGRNIP = "";                                           // OGRNIP (ПУСТОЙ, если OGRN ЗАПОЛНЕН)
            info.SNILS = "12345678901";                                 // SNILS
            info.Street = "ул. Ленина 1/2, кв. 01";                     // Street
            info.Surname = "Фамилия";                                   // Surname
            info.GivenName = "Имя Отчество";                            // GivenName (Имя и отчество)
            return info;
        }

        /// <summary>
        /// Deletes only files directly under outfilesPath, not subfolders. Directory.GetFiles
        /// throws if the folder does not exist.
        /// </summary>
        public static void ClearOutPath()
        {
            foreach (string file in Directory.GetFiles(outfilesPath))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Removes the four fixed container files plus one key and one request, skipping any that
        /// are absent. In NewRequestTest the second call therefore finds only its own key and
        /// request to delete.
        /// </summary>
        private static void clearContainer(string containerPath, string keyPath, string requestPath)
        {
            string[] exceptFiles = new string[4] { "kek.opq", "masks.db3", "mk.db3", "rand.opq" };
            foreach (string filetodelete in exceptFiles)
            {
                string filepath = Path.Combine(containerPath, filetodelete);
                if (File.Exists(filepath)) { File.Delete(filepath); }
            }

            if (File.Exists(keyPath)) { File.Delete(keyPath); }
            if (File.Exists(requestPath)) { File.Delete(requestPath); }
        }

        /// <summary>
        /// BitConverter gives pairs like "AB-01-…", and removing the dashes yields "AB01…": 32
        /// upper-case hex characters. The tests use it only to compare two files for equality.
        /// </summary>
        private static string getMD5Hash(string filename)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(filename))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
        }
    }
}
