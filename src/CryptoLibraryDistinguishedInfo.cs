using System.Collections.Generic;

namespace GalviNia
{
    /// <summary>
    /// The certificate owner's data for a certificate request; an empty field is left out of the
    /// request.
    /// </summary>
    public class CryptoLibraryDistinguishedInfo
    {
        public string CommonName { get; set; }
        public string Surname { get; set; }
        public string GivenName { get; set; }
        public string EmailAddress { get; set; }
        public string SNILS { get; set; }
        public string INN { get; set; }
        public string KPFSS { get; set; }
        public string RNSFSS { get; set; }
        public string Country { get; set; }
        public string StateOrProvince { get; set; }
        public string Locality { get; set; }
        public string Street { get; set; }
        public string Organization { get; set; }
        public string OrganizationalUnit { get; set; }
        public string Title { get; set; }
        public string OGRN { get; set; }
        public string OGRNIP { get; set; }
    }

    /// <summary>
    /// The CSP that CspCryptography chose, with the OIDs of its signature algorithms.
    /// </summary>
    public class ProviderInfo
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public List<string> PublicKeyAlgs { get; set; } = new List<string>();
    }
}
