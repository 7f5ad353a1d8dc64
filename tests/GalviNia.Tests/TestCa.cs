/*
 * Generates a self-signed RSA certification authority, then signs CRLs and end-entity certificates
 * with its private key. The constructor builds the CA certificate through Build while cert is
 * still null, which makes that first certificate its own issuer. Later Build calls name the CA's
 * subject as issuer. Issue parses a PEM certificate request and returns DER. Crl revokes
 * certificates by the serial numbers read from their DER encodings.
 */
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace GalviNia.Tests
{
    /// <summary>
    /// A certification authority for the tests: its certificate, a CRL (empty, or revoking the
    /// certificates given), and certificates issued for the PKCS#10 requests that the program makes.
    /// </summary>
    sealed class TestCa
    {
        /// <summary>
        /// One 2048-bit RSA pair signs the CA certificate, every CRL and every issued certificate.
        /// </summary>
        private readonly AsymmetricCipherKeyPair key;
        private readonly X509Certificate cert;
        private readonly SecureRandom random = new SecureRandom();

        public TestCa(string name = "Test CA")
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            key = generator.GenerateKeyPair();
            var issuer = new X509Name("CN=" + name);
            cert = Build(issuer, key.Public, gen => gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true)));
        }

        public byte[] Certificate => cert.GetEncoded();

        /// <summary>
        /// With no arguments the CRL lists nothing. Each argument is a DER certificate, parsed only
        /// for its serial number and revoked five minutes in the past with reason key compromise.
        /// </summary>
        public byte[] Crl(params byte[][] revoked)
        {
            var crl = new X509V2CrlGenerator();
            crl.SetIssuerDN(cert.SubjectDN);
            crl.SetThisUpdate(DateTime.UtcNow.AddMinutes(-5));
            crl.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            foreach (var issued in revoked)
            {
                crl.AddCrlEntry(new X509CertificateParser().ReadCertificate(issued).SerialNumber, DateTime.UtcNow.AddMinutes(-5), CrlReason.KeyCompromise);
            }
            return crl.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private)).GetEncoded();
        }

        public byte[] Issue(string requestPem)
        {
            // Reading starts at the first "-----BEGIN", so any text before the PEM block is
            // skipped; without that marker IndexOf gives -1 and Substring throws.
            var request = (Pkcs10CertificationRequest)new PemReader(new StringReader(requestPem.Substring(requestPem.IndexOf("-----BEGIN", StringComparison.Ordinal)))).ReadObject();
            var info = request.GetCertificationRequestInfo();
            return Build(info.Subject, request.GetPublicKey(), gen => gen.AddExtension(X509Extensions.KeyUsage, false, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment | KeyUsage.DataEncipherment))).GetEncoded();
        }

        private X509Certificate Build(X509Name subject, AsymmetricKeyParameter publicKey, Action<X509V3CertificateGenerator> extend)
        {
            var gen = new X509V3CertificateGenerator();
            // A random 64-bit value lies in 0 to 2^64−1; adding one keeps the serial nonzero,
            // giving 1 to 2^64.
            gen.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            gen.SetIssuerDN(cert?.SubjectDN ?? subject);
            gen.SetSubjectDN(subject);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(publicKey);
            gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(publicKey));
            extend(gen);
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));
        }
    }
}
