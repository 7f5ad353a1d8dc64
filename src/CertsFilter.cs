/*
 * Decides whether one X509 certificate passes a set of optional criteria: thumbprint, serial
 * number, subject fragments, expiry, ownership of a named key container and public key algorithm.
 * Each criterion is skipped while it keeps its default, so a fresh instance accepts every
 * certificate. Callers fill the properties first and then call CheckSuccess for each certificate.
 * IsKeyOfContainer is reached only when ContainerName is set.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalviNia
{

    public class CertsFilter
    {
        #region Входящие параметры.

        /// <summary>
        /// Defaults to "my"; CheckSuccess itself never compares it with the certificate.
        /// </summary>
        public string StoreName { get; set; } = "my";
        public string ContainerName { get; set; } = "";
        public string Thumbprint { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public bool Valid { get; set; } = false;
        /// <summary>
        /// Entries are public key algorithm OID strings; one matching entry is enough, as the end
        /// of CheckSuccess shows.
        /// </summary>
        public List<string> publicKeyAlgs { get; } = new List<string>();
        /// <summary>
        /// Every non-empty entry must appear in the subject, so the list works as an AND of
        /// substrings.
        /// </summary>
        public List<string> DistNameList { get; } = new List<string>();
        #endregion

        /// <summary>
        /// Функции проверки сертификата на соответствие фильтру данного объекта.
        /// </summary>
        /// <param name="cert">Проверяемый сертификат.</param>
        /// <returns>При соответствии вернет true. Иначе - false.</returns>
        public bool CheckSuccess(X509Certificate2 cert)
        {
            // Case is ignored on both sides, so "ab12" matches a thumbprint "AB12"; an empty
            // Thumbprint turns the check off.
            if (!String.IsNullOrEmpty(Thumbprint) &&
                Thumbprint.ToUpper() != cert.Thumbprint.ToUpper())
                return false;

            if (!String.IsNullOrEmpty(SerialNumber) &&
                SerialNumber.ToUpper() != cert.SerialNumber.ToUpper())
                return false;

            // A case-insensitive substring test on the full subject string: "cn=test" passes the
            // subject "CN=TEST, O=Org". Empty entries are ignored.
            foreach (string distName in DistNameList)
            {
                if (!String.IsNullOrEmpty(distName) &&
                    !cert.Subject.ToUpper().Contains(distName.ToUpper()))
                    return false;
            }

            // Only NotAfter is compared, and against local time.
            if (Valid && cert.NotAfter < DateTime.Now)
                return false;

            if (!String.IsNullOrEmpty(ContainerName) && !IsKeyOfContainer(cert))
                return false;

            // An empty list accepts any algorithm. A non-empty list needs an exact, case-sensitive
            // match with the certificate's OID, so a list holding only empty strings rejects every
            // certificate. Because this is the last check, returning true here also means every
            // earlier check passed.
            if (publicKeyAlgs.Count != 0)
            {
                foreach (var alg in publicKeyAlgs)
                {
                    if (!String.IsNullOrEmpty(alg) && alg == cert.PublicKey.Oid.Value)
                        return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The container named ContainerName holds the key of the certificate's public key; a
        /// container that does not exist, or a key that is not RSA, is no match.
        /// </summary>
        private bool IsKeyOfContainer(X509Certificate2 cert)
        {
            try
            {
                // UseExistingKey stops the provider from creating a new container; a missing
                // container throws CryptographicException, which is caught below.
                using (var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = ContainerName, Flags = CspProviderFlags.UseExistingKey }))
                {
                    // ToXmlString(false) exports only the modulus and exponent, so equal strings
                    // mean the same RSA public key.
                    return key.ToXmlString(false) == cert.PublicKey.Key.ToXmlString(false);
                }
            }
            catch (Exception e) when (e is CryptographicException || e is NotSupportedException)
            {
                return false;
            }
        }
    }
}
