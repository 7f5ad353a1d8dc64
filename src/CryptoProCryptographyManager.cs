/*
 * Carries out the ICryptographyManager calls on a CspCryptography instance. Initialize must run
 * first, since every instance method except CheckExistCryptBase goes through the csp field.
 * Signing, encryption and decryption write beside the input file under a changed extension and
 * return that path. CA certificates go to the system root store through a static call, while user
 * certificates and keys are held by the csp instance and cleared through it.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace GalviNia
{
    /// <summary>
    /// ICryptographyManager over the system's CSP (CspCryptography): the key container's name
    /// stands where the Signalcom manager has a PSE folder, and the password is the container's PIN.
    /// </summary>
    internal class CryptoProCryptographyManager : ICryptographyManager
    {
        /// <summary>
        /// Path.ChangeExtension replaces the last extension, so "C:\d\report.pdf" gives
        /// "C:\d\report.sign". Two inputs that differ only in extension therefore share one output
        /// file.
        /// </summary>
        private string signPostfix = ".sign";
        private string encPostfix = ".encrypt";
        private string decPostfix = ".decrypt";

        /// <summary>
        /// This stays null until Initialize, so calling the other members first ends in a
        /// NullReferenceException.
        /// </summary>
        private CspCryptography csp = null;

        public void Initialize(int type, string name, string libPath)
        {
            csp = CspCryptography.InitializeCsp(type, name);
        }

        public void Finalizate()
        {
            csp.Finalizate();
        }

        public bool CheckExistCryptBase(string containerName)
        {
            // Gives true for any non-empty name without asking the CSP whether such a container
            // exists.
            return !string.IsNullOrEmpty(containerName);
        }

        public void ActivateKeys(string containerName, string pin, bool clearLastKey = true)
        {
            Logout.Write(logType.Info, "**Activate keys (CSP)**");
            // When clearLastKey is false, the key opened before stays alongside the new one.
            if (clearLastKey)
            {
                csp.ClearPrivateKey();
            }
            csp.AddPrivateKey(CspCryptography.AddPrivateKeyParams.Open, containerName, pin);
        }

        public bool CheckMatchCertificateAndKeys(string certificatePath, string containerName, string pin)
        {
            try
            {
                // Only a CspCryptographyException turns into false here; any other exception
                // reaches the caller.
                csp.CheckCertAndPrivateKeyMatch(certificatePath, containerName);
                return true;
            }
            catch (CspCryptographyException ex)
            {
                Logout.Write(logType.Warn, ex.ToString());
                return false;
            }
        }

        public string GenerateCertificateRequest(string containerName, string pin, CryptoLibraryDistinguishedInfo clientInfo, bool qualifiedCert, string subjectSignTool)
        {
            // The key container is created under the PIN first, because the request is generated
            // for the key added in that step.
            csp.AddPrivateKey(CspCryptography.AddPrivateKeyParams.Create, containerName, pin);
            return csp.NewPSEKeysGeneration(clientInfo, null, qualifiedCert, subjectSignTool);
        }

        public string SignData(string dataPath, string userCertPath, bool useSeparateSign, bool useAttrSign)
        {
            // An attached signature gets dataPath itself as its destination.
            string destinationPath = useSeparateSign ? Path.ChangeExtension(dataPath, signPostfix) : dataPath;
            csp.Sign(dataPath, destinationPath, userCertPath, useAttrSign, useAttrSign);
            return destinationPath;
        }

        public void RemoveSign(string dataPath)
        {
            csp.RemoveSign(dataPath);
        }

        public string EncryptData(string dataPath, List<string> recipientCertPaths)
        {
            string destinationPath = Path.ChangeExtension(dataPath, encPostfix);
            csp.Encrypt(dataPath, destinationPath, recipientCertPaths);
            return destinationPath;
        }

        public string DecryptData(string dataPath)
        {
            string destinationPath = Path.ChangeExtension(dataPath, decPostfix);
            csp.Decrypt(dataPath, destinationPath);
            return destinationPath;
        }

        /// <summary>
        /// CA certificates go into the user's root store, where chain building finds them.
        /// </summary>
        public void AddCA(string caPath)
        {
            CspCryptography.AddCertToStore(caPath, StoreName.Root);
        }

        public void AddCAs(string caDirectory)
        {
            // Directory.GetFiles takes every file in the top folder, whatever its extension, and
            // skips subfolders. Each file goes to AddCA, so a file that is not a certificate stops
            // the loop there.
            foreach (string caPath in Directory.GetFiles(caDirectory))
            {
                AddCA(caPath);
            }
        }

        /// <summary>
        /// The CSP checks revocation itself, so CRL files are not loaded.
        /// </summary>
        public void AddCRL(string crlPath)
        {
            Logout.Write(logType.Debug, "(CSP) Skip CRL: " + crlPath);
        }

        public void AddCRLs(string crlDirectory)
        {
            Logout.Write(logType.Debug, "(CSP) Skip CRLs: " + crlDirectory);
        }

        public void AddUserCertificate(string certificatePath)
        {
            csp.AddCertificate(certificatePath);
        }

        public void ClearAll()
        {
            // ClearCA and ClearCRL do nothing here, so in practice only the user certificates and
            // keys are cleared.
            ClearACCertificates();
            ClearUserCertificates();
            ClearKeys();
        }

        /// <summary>
        /// CA certificates placed in the root store by AddCA stay there after this call.
        /// </summary>
        public void ClearCA()
        {
        }

        public void ClearCRL()
        {
        }

        public void ClearKeys()
        {
            csp.ClearPrivateKey();
        }

        public void ClearUserCertificates()
        {
            csp.ClearCertificates();
        }

        public void ClearACCertificates()
        {
            ClearCA();
            ClearCRL();
        }
    }
}
