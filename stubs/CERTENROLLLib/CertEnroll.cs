// Stand-in for Windows' CertEnroll (CERTENROLLLib, a COM library) and the CSP behind it, which
// Mono does not have. It backs one RSA provider with Mono's key containers: a key pair lives in
// the container named ContainerName, its PIN's SHA-256 in a file beside Mono's key pairs;
// certificate requests are made with BouncyCastle, and an installed certificate goes into the
// user's "My" store with its key in the container where Mono looks for it. Only the members that
// the program calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace CERTENROLLLib
{
    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE = 0 }

    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_NONE = 0, XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1 }

    public enum AlgorithmOperationFlags
    {
        XCN_NCRYPT_NO_OPERATION = 0,
        XCN_NCRYPT_CIPHER_OPERATION = 1,
        XCN_NCRYPT_HASH_OPERATION = 2,
        XCN_NCRYPT_ASYMMETRIC_ENCRYPTION_OPERATION = 4,
        XCN_NCRYPT_SECRET_AGREEMENT_OPERATION = 8,
        XCN_NCRYPT_SIGNATURE_OPERATION = 16
    }

    public enum X509KeyUsageFlags
    {
        XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE = 0x10,
        XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE = 0x20,
        XCN_CERT_NON_REPUDIATION_KEY_USAGE = 0x40,
        XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE = 0x80
    }

    public enum EncodingType { XCN_CRYPT_STRING_BASE64HEADER = 0, XCN_CRYPT_STRING_BASE64 = 1, XCN_CRYPT_STRING_BINARY = 2 }

    public enum X509ProviderType { XCN_PROV_NONE = 0, XCN_PROV_RSA_FULL = 1, XCN_PROV_RSA_AES = 24 }

    public interface IX509CertificateRequest
    {
    }

    public class CObjectId
    {
        public string Value { get; private set; }

        public void InitializeFromValue(string value)
        {
            Value = value;
        }
    }

    public class CObjectIds : List<CObjectId>
    {
    }

    internal class CspAlgorithm : ICspAlgorithm
    {
        private readonly string oid;

        public CspAlgorithm(string longName, string oid, AlgorithmOperationFlags operations)
        {
            LongName = longName;
            this.oid = oid;
            Operations = operations;
        }

        public string LongName { get; }
        public AlgorithmOperationFlags Operations { get; }

        public CObjectId GetAlgorithmOid(int length, AlgorithmFlags algFlags)
        {
            var objectId = new CObjectId();
            objectId.InitializeFromValue(oid);
            return objectId;
        }
    }

    public class CCspInformation
    {
        public string Name { get; internal set; }
        public X509ProviderType Type { get; internal set; }
        public List<ICspAlgorithm> CspAlgorithms { get; } = new List<ICspAlgorithm>();
    }

    public class CCspInformations : List<CCspInformation>
    {
        /// <summary>
        /// The one provider this stand-in backs: RSA keys in Mono's key containers.
        /// </summary>
        public void AddAvailableCsps()
        {
            var csp = new CCspInformation { Name = "Microsoft Enhanced RSA and AES Cryptographic Provider", Type = X509ProviderType.XCN_PROV_RSA_AES };
            csp.CspAlgorithms.Add(new CspAlgorithm("RSA", "1.2.840.113549.1.1.1", AlgorithmOperationFlags.XCN_NCRYPT_SIGNATURE_OPERATION));
            csp.CspAlgorithms.Add(new CspAlgorithm("SHA-256", "2.16.840.1.101.3.4.2.1", AlgorithmOperationFlags.XCN_NCRYPT_HASH_OPERATION));
            Add(csp);
        }
    }

    /// <summary>
    /// This stub never reads ProviderName, ProviderType, KeySpec, MachineContext, ExportPolicy or
    /// Silent, and every key is a 2048-bit RSA pair in a Mono key container. CertEnroll instead
    /// creates the key in the named provider with these settings.
    /// </summary>
    public class CX509PrivateKey
    {
        public string ProviderName { get; set; }
        public X509ProviderType ProviderType { get; set; }
        public string ContainerName { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public bool MachineContext { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        public bool Silent { get; set; }
        public string Pin { get; set; }
        public bool Opened { get; private set; }

        internal static string PinDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "pins");

        private string PinPath => Path.Combine(PinDirectory, BitConverter.ToString(Encoding.UTF8.GetBytes(ContainerName)).Replace("-", "") + ".pin");

        private static string PinHash(string pin)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(pin ?? "")));
            }
        }

        internal static RSACryptoServiceProvider Container(string name)
        {
            return new RSACryptoServiceProvider(2048, new CspParameters { KeyContainerName = name }) { PersistKeyInCsp = true };
        }

        internal RSACryptoServiceProvider Key => Container(ContainerName);

        public void Create()
        {
            if (File.Exists(PinPath))
            {
                throw new CryptographicException("Набор ключей уже существует: " + ContainerName);
            }
            using (var rsa = Key)
            {
                rsa.ExportParameters(false);
            }
            Directory.CreateDirectory(PinDirectory);
            File.WriteAllText(PinPath, PinHash(Pin));
            Opened = true;
        }

        /// <summary>
        /// verifyType is ignored in this stub, and only the PIN file is checked. CertEnroll uses
        /// the verify type it is given.
        /// </summary>
        public void Verify(X509PrivateKeyVerify verifyType)
        {
            if (!File.Exists(PinPath))
            {
                throw new CryptographicException("Набор ключей не существует: " + ContainerName);
            }
            if (File.ReadAllText(PinPath) != PinHash(Pin))
            {
                throw new CryptographicException("Введен неправильный PIN-код.");
            }
        }

        public void Open()
        {
            Verify(X509PrivateKeyVerify.VerifySilent);
            Opened = true;
        }

        public void Close()
        {
            Opened = false;
        }
    }

    public class CX500DistinguishedName : IX500DistinguishedName
    {
        private static readonly Dictionary<string, string> oids = new Dictionary<string, string>
        {
            ["CN"] = "2.5.4.3", ["SN"] = "2.5.4.4", ["C"] = "2.5.4.6", ["L"] = "2.5.4.7", ["S"] = "2.5.4.8", ["STREET"] = "2.5.4.9",
            ["O"] = "2.5.4.10", ["OU"] = "2.5.4.11", ["T"] = "2.5.4.12", ["G"] = "2.5.4.42", ["E"] = "1.2.840.113549.1.9.1"
        };

        internal X509Name Name { get; private set; }

        /// <summary>
        /// Takes KEY="value" pairs split by commas; a quote inside a value is doubled. The first
        /// pair is the last RDN, as in CryptoAPI's name strings.
        /// </summary>
        public void Encode(string strName, X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE)
        {
            var keys = new List<DerObjectIdentifier>();
            var values = new List<string>();
            int i = 0;
            while (i < strName.Length)
            {
                int eq = strName.IndexOf('=', i);
                string key = strName.Substring(i, eq - i).Trim();
                var value = new StringBuilder();
                i = eq + 1;
                if (i < strName.Length && strName[i] == '"')
                {
                    for (i++; i < strName.Length; i++)
                    {
                        if (strName[i] == '"' && (i + 1 >= strName.Length || strName[i + 1] != '"'))
                        {
                            i++;
                            break;
                        }
                        if (strName[i] == '"')
                        {
                            i++;
                        }
                        value.Append(strName[i]);
                    }
                }
                else
                {
                    for (; i < strName.Length && strName[i] != ','; i++)
                    {
                        value.Append(strName[i]);
                    }
                }
                keys.Insert(0, new DerObjectIdentifier(oids.TryGetValue(key.ToUpperInvariant(), out var oid) ? oid : key));
                values.Insert(0, value.ToString());
                i = strName.IndexOf(',', i) < 0 ? strName.Length : strName.IndexOf(',', i) + 1;
            }
            Name = new X509Name(keys, values);
        }
    }

    public class CX509Extension
    {
        public CObjectId ObjectId { get; protected set; }
        internal byte[] RawData { get; set; }

        /// <summary>
        /// The encoding argument is ignored and the data is always read as Base64. CertEnroll
        /// decodes strEncodedData according to the given encoding.
        /// </summary>
        public void Initialize(CObjectId pObjectId, EncodingType encoding, string strEncodedData)
        {
            ObjectId = pObjectId;
            RawData = Convert.FromBase64String(strEncodedData);
        }

        protected void Set(string oid, Asn1Encodable value)
        {
            ObjectId = new CObjectId();
            ObjectId.InitializeFromValue(oid);
            RawData = value.GetDerEncoded();
        }
    }

    public class CX509ExtensionKeyUsage : CX509Extension
    {
        public void InitializeEncode(X509KeyUsageFlags usageFlags)
        {
            Set(X509Extensions.KeyUsage.Id, new KeyUsage((int)usageFlags));
        }
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds pObjectIds)
        {
            Set(X509Extensions.ExtendedKeyUsage.Id, new ExtendedKeyUsage(pObjectIds.Select(id => new DerObjectIdentifier(id.Value))));
        }
    }

    public class CX509Extensions : List<CX509Extension>
    {
    }

    public class CX509CertificateRequestPkcs10 : IX509CertificateRequestPkcs10
    {
        public bool SuppressDefaults { get; set; }
        public CX500DistinguishedName Subject { get; set; }
        public CX509Extensions X509Extensions { get; } = new CX509Extensions();
        internal CX509PrivateKey PrivateKey { get; private set; }

        /// <summary>
        /// Context and strTemplateName are ignored in this stub, while CertEnroll uses both to set
        /// up the request.
        /// </summary>
        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey, string strTemplateName)
        {
            PrivateKey = pPrivateKey;
        }
    }

    public class CX509Enrollment
    {
        private CX509CertificateRequestPkcs10 request;

        /// <summary>
        /// This body is empty in the stub. CertEnroll's Initialize prepares the enrollment object
        /// for the context.
        /// </summary>
        public void Initialize(X509CertificateEnrollmentContext context)
        {
        }

        public void InitializeFromRequest(IX509CertificateRequest pRequest)
        {
            request = (CX509CertificateRequestPkcs10)pRequest;
        }

        /// <summary>
        /// A PKCS#10 request for the request's subject and extensions, signed with its key.
        /// </summary>
        public string CreateRequest(EncodingType encoding)
        {
            AsymmetricCipherKeyPair pair;
            using (var rsa = request.PrivateKey.Key)
            {
                pair = DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true));
            }
            var extensions = new X509ExtensionsGenerator();
            foreach (CX509Extension extension in request.X509Extensions)
            {
                extensions.AddExtension(new DerObjectIdentifier(extension.ObjectId.Value), false, extension.RawData);
            }
            var attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions.Generate())));
            var pkcs10 = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private), request.Subject.Name, pair.Public, attributes);
            return Convert.ToBase64String(pkcs10.GetEncoded(), Base64FormattingOptions.InsertLineBreaks) + "\r\n";
        }

        /// <summary>
        /// Finds the container whose key the certificate carries, copies that key into the
        /// container where Mono looks for a store certificate's key, and adds the certificate to
        /// the user's "My" store.
        /// </summary>
        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType encoding, string strPassword)
        {
            var cert = new X509Certificate2(Convert.FromBase64String(strResponse));
            byte[] modulus = ((RSA)cert.PublicKey.Key).ExportParameters(false).Modulus;
            foreach (string pinPath in Directory.Exists(CX509PrivateKey.PinDirectory) ? Directory.GetFiles(CX509PrivateKey.PinDirectory, "*.pin") : new string[0])
            {
                string hex = Path.GetFileNameWithoutExtension(pinPath);
                string name = Encoding.UTF8.GetString(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
                RSAParameters key;
                using (var rsa = CX509PrivateKey.Container(name))
                {
                    key = rsa.ExportParameters(true);
                }
                if (!key.Modulus.SequenceEqual(modulus))
                {
                    continue;
                }
                string boundName = BitConverter.ToString(new Mono.Security.X509.X509Certificate(cert.RawData).Hash).Replace("-", "");
                using (var bound = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = boundName }))
                {
                    bound.ImportParameters(key);
                    bound.PersistKeyInCsp = true;
                }
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();
                return;
            }
            throw new CryptographicException("Набор ключей не существует для сертификата " + cert.Subject);
        }
    }
}
