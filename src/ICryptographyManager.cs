/*
 * Defines the contract for a cryptography backend. It is set up with Initialize and shut down with
 * Finalizate. Between those calls it activates keys from a PSE, signs, encrypts and decrypts
 * files, and builds certificate requests. It also holds CAs, CRLs and certificates, which the
 * Clear methods empty.
 */
using System.Collections.Generic;

namespace GalviNia
{
    public interface ICryptographyManager
    {

        void Initialize(int type, string name, string libPath);
        void Finalizate();
        bool CheckExistCryptBase(string pDirectory);

        /// <summary>
        /// With clearLastKey left at its default of true, the previously activated key is meant to
        /// be dropped before the new one loads.
        /// </summary>
        void ActivateKeys(string pPsePath, string pPsePassword, bool clearLastKey = true);
        bool CheckMatchCertificateAndKeys(string pCertificatePath, string pPSEDirectory, string psePassword);

        string GenerateCertificateRequest(string pPseDirectory, string pPsePassword, CryptoLibraryDistinguishedInfo pClientInfo, bool pQualifiedCert, string subjectSignTool);

        string SignData(string pDataPath, string pUserCertPath, bool pUseSeparateSign, bool pUseAttrSign);
        void RemoveSign(string pDataPath);

        string EncryptData(string pDataPath, List<string> pUserCertPath);
        string DecryptData(string pDataPath);

        void AddCAs(string pCAsPath);
        void AddCA(string pCAPath);

        void AddCRLs(string pCRLsPath);
        void AddCRL(string pCRLPath);

        void AddUserCertificate(string pCertificatePath);

        void ClearAll();
        void ClearCA();
        void ClearCRL();
        void ClearKeys();
        void ClearUserCertificates();
        void ClearACCertificates();

    }


    /// <summary>
    /// Levels run from Debug (0) to Fatal (4), so severity can be compared by the underlying value.
    /// </summary>
    public enum logType
    {
        Debug, Info, Warn, Error, Fatal
    }
}
