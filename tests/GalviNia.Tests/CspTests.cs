/*
 * Drives the program as a separate process through Host, with a local WebServer serving the test
 * CA's certificate and CRL so that commands can fetch them by URL. A typical test first creates a
 * container with QueryCertificate and has TestCa issue a certificate from the returned request. It
 * then publishes that certificate on the server as the container's name plus .cer and installs it
 * with InstallCert before listing, signing or encrypting. xUnit builds a new instance for each
 * test, so every test gets its own server, CA and home folder, and Dispose stops them afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalviNia.Tests
{
    /// <summary>
    /// The CSP back end over the CertEnroll stand-in, with Mono's key containers and certificate
    /// stores kept in each test's own home folder.
    /// </summary>
    public class CspTests : IDisposable
    {
        private readonly WebServer server = new WebServer();
        private readonly TestCa ca = new TestCa();
        private readonly Host host = new Host();
        /// <summary>
        /// Serialized into every command's input as {"type":24}.
        /// </summary>
        private static readonly object provider = new { type = 24 };

        public CspTests()
        {
            // The CA certificate and CRL must be on the server before any command that fetches
            // them through Session or recipient URLs.
            File.WriteAllBytes(Path.Combine(server.Root, "ca.cer"), ca.Certificate);
            File.WriteAllBytes(Path.Combine(server.Root, "ca.crl"), ca.Crl());
        }

        public void Dispose()
        {
            host.Dispose();
            server.Dispose();
        }

        private JObject Query(string container, string pin, object extra = null)
        {
            var querydata = JObject.FromObject(new { psedir = container, pass = pin, qualifiedcert = false, commonname = "Иван Петров", country = "RU", inn = "001234567890" });
            if (extra != null)
            {
                // Merge replaces a default with the value of the same name in extra; for example,
                // qualifiedcert = true overrides false.
                querydata.Merge(JObject.FromObject(extra));
            }
            return host.Send("QueryCertificate", new { provider, querydata });
        }

        /// <summary>A new container and its certificate from the test CA, on the web stand-in.</summary>
        private X509Certificate2 NewContainerWithCertificate(string container, string pin)
        {
            var reply = Query(container, pin);
            // Result code 0 means success; passing the whole reply as the message shows it when
            // the test fails.
            Assert.True(0 == (int)reply["resultcode"], reply.ToString());
            // The certificate field of the reply holds the PEM request, which TestCa signs.
            var cert = new X509Certificate2(ca.Issue((string)reply["output"]["certificate"]));
            // The DER certificate is published as the container's name plus .cer, the URL that
            // signcert, decryptcert and recipient entries point at.
            File.WriteAllBytes(Path.Combine(server.Root, container + ".cer"), cert.RawData);
            return cert;
        }

        /// <summary>
        /// Bundles the container name and PIN with the CA name and the server URLs of the CA
        /// certificate and CRL.
        /// </summary>
        private object Session(string container, string pin) => new { psedir = container, pass = pin, acname = "testca", ca = server.Url + "ca.cer", crl = server.Url + "ca.crl" };

        private JObject Install(X509Certificate2 cert, string container, string pin, bool updateContainer, string store = "my")
        {
            // With update_cont true, the certificate is bound to the container named by cont_name;
            // with false, it goes into the named store, as the addressbook case below shows.
            return host.Send("InstallCert", new { provider, store, certificate = Convert.ToBase64String(cert.RawData), update_cont = updateContainer, cont_name = container, password = pin });
        }

        private JArray Certs(object certsfilter, bool includeBody = false)
        {
            var reply = host.Send("GetClientCerts", new { provider, certsfilter, include_body = includeBody });
            Assert.True(0 == (int)reply["resultcode"], reply.ToString());
            return (JArray)reply["output"]["certarray"];
        }

        [Fact]
        public void GetProviderListFiltersByAlgorithmOid()
        {
            // Single() also asserts that exactly one provider supports the RSA OID.
            var listed = (JArray)host.Send("GetProviderList", new { oids = new[] { "1.2.840.113549.1.1.1" } })["output"]["csparray"];
            Assert.Equal(24, (int)listed.Single()["id"]);
            Assert.Contains("RSA", listed[0]["alg"].ToObject<string[]>());
            Assert.Empty((JArray)host.Send("GetProviderList", new { oids = new[] { "1.2.643.7.1.1.1.1" } })["output"]["csparray"]);
        }

        [Theory]
        [InlineData(75, "", "Указанный криптопровайдер не найден.")]
        [InlineData(-1, "Другой CSP", "Указанный криптопровайдер не найден.")]
        [InlineData(-1, "signalcom", "Неприемлемый URL ресурсов.")]
        public void AProviderIsChosenByTypeAndName(int type, string name, string error)
        {
            var reply = host.Send("QueryCertificate", new { provider = new { type, name }, querydata = new { psedir = "c", pass = "1", qualifiedcert = false, commonname = "x" } });
            // All three cases share result code 50, so only the message substring tells them
            // apart.
            Assert.Equal(50, (int)reply["resultcode"]);
            Assert.Contains(error, (string)reply["errmsg"]);
        }

        [Fact]
        public void QueryCertificateMakesAContainerOnce()
        {
            // "Средство " is eight two-byte Cyrillic letters plus a space, 17 UTF-8 bytes; ten of
            // them make 170 bytes, which needs DER's long length form beyond 127.
            var signTool = string.Concat(Enumerable.Repeat("Средство ", 10));
            var request = Query("container", "1234", new { surname = "Петров", qualifiedcert = true, subjectsigntool = signTool });
            var cert = new X509Certificate2(ca.Issue((string)request["output"]["certificate"]));
            Assert.Contains("CN=Иван Петров", cert.Subject);
            Assert.Contains("SN=Петров", cert.Subject);
            // A sign tool longer than 127 bytes keeps its whole length in the extension.
            var pem = (string)request["output"]["certificate"];
            // Reading from "-----BEGIN" drops any text ahead of the PEM block before BouncyCastle
            // parses it.
            var pkcs10 = (Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(pem.Substring(pem.IndexOf("-----BEGIN", StringComparison.Ordinal)))).ReadObject();
            var tool = pkcs10.GetRequestedExtensions().GetExtension(new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.2.643.100.111"));
            // The extension's octets hold a DER UTF8String, which must decode to the whole sign
            // tool text.
            Assert.Equal(signTool, Org.BouncyCastle.Asn1.DerUtf8String.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(tool.Value.GetOctets())).GetString());

            // Repeating the query for the same container is refused with 130, and so is a
            // qualified request for a different container.
            Assert.Equal(130, (int)Query("container", "1234")["resultcode"]);
            Assert.Equal(130, (int)Query("other", "1234", new { qualifiedcert = true })["resultcode"]);
        }

        [Fact]
        public void InstallCertBindsToTheContainerOrFillsTheNamedStore()
        {
            var cert = NewContainerWithCertificate("container", "1234");
            Assert.Equal(0, (int)Install(cert, "container", "1234", true)["resultcode"]);
            var mine = Certs(new { thumbprint = cert.Thumbprint }).Single();
            // haskey shows the installed certificate is now linked to the container's private key.
            Assert.True((bool)mine["haskey"]);

            var caCert = new X509Certificate2(ca.Certificate);
            Assert.Equal(0, (int)Install(caCert, "", "", false, "addressbook")["resultcode"]);
            // Filtering by store returns only the CA certificate just added there.
            Assert.Equal(caCert.Thumbprint, (string)Certs(new { store = "addressbook" }).Single()["thumbprint"]);
        }

        [Fact]
        public void GetClientCertsKeepsWhatPassesEachFilter()
        {
            var cert = NewContainerWithCertificate("container", "1234");
            Install(cert, "container", "1234", true);

            // All filters combine: the lowercase serial still matches, "cn=иван" matches a name
            // that is lowercase and only its first word, and algs matches because one of its OIDs
            // is the certificate's.
            Assert.Single(Certs(new { serial = cert.SerialNumber.ToLower(), dn = new[] { "cn=иван", "C=RU" }, valid = true, algs = new[] { "1.2.3", cert.PublicKey.Oid.Value } }));
            Assert.Empty(Certs(new { thumbprint = "00" }));
            // Every dn entry must match, so an O value the subject lacks empties the list.
            Assert.Empty(Certs(new { dn = new[] { "CN=Иван", "O=Другая" } }));
            Assert.Empty(Certs(new { algs = new[] { "1.2.643.7.1.1.1.1" } }));

            // The body is left out unless include_body is true, and then it is the base64 DER
            // certificate.
            Assert.Null(Certs(null)[0]["body"]);
            Assert.Equal(cert.RawData, Convert.FromBase64String((string)Certs(null, true)[0]["body"]));

            var badDn = host.Send("GetClientCerts", new { provider, certsfilter = new { dn = new object[] { "CN=x", 5 } } });
            Assert.Equal(30, (int)badDn["resultcode"]);
            // A non-string dn item gives result code 30, with its index in the path.
            Assert.Contains("certsfilter.dn[1]", (string)badDn["errmsg"]);

            var other = NewContainerWithCertificate("other", "5678");
            Install(other, "other", "5678", true);
            // An empty cont_name does not filter, so both installed certificates come back.
            Assert.Equal(2, Certs(new { cont_name = "" }).Count);
            Assert.Equal(cert.Thumbprint, (string)Certs(new { cont_name = "container" }).Single()["thumbprint"]);
            Assert.Empty(Certs(new { cont_name = "absent" }));
        }

        [Fact]
        public void SignaturesAndEncryptionThroughTheCsp()
        {
            var cert = NewContainerWithCertificate("container", "1234");
            var source = Path.Combine(Host.TempDir(), "source.txt");
            File.WriteAllText(source, "данные для CSP");
            var original = File.ReadAllBytes(source);
            // Builds a signing request for the source file with output signed.txt; separate
            // chooses a detached signature, and pin is sent as the container password.
            Func<bool, string, object> sign = (separate, pin) => MultiSyncDataProcessTests.Input(new Uri(source).AbsoluteUri, Host.TempDir(), "signed.txt", extra: new
            {
                provider, signsession = Session("container", pin), signcert = new { usercerturi = server.Url + "container.cer" },
                process = new { usesign = true, useseparatesign = separate, useattrsign = true }
            });

            // A wrong PIN fails with result code 90.
            Assert.Equal(90, (int)host.Send("MultiSyncDataProcess", sign(false, "0000"))["resultcode"]);
            var attached = MultiSyncDataProcessTests.SavedPath(host.Send("MultiSyncDataProcess", sign(false, "1234")));
            var cms = new SignedCms();
            cms.Decode(File.ReadAllBytes(attached));
            // CheckSignature(true) verifies the signature only and skips building the certificate
            // chain.
            cms.CheckSignature(true);
            Assert.Equal(cert.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);

            // removesign unwraps the attached signature and must give back the original bytes.
            var removed = host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(new Uri(attached).AbsoluteUri, Host.TempDir(), "plain.txt", extra: new { provider, signsession = Session("container", "1234"), preprocess = new { removesign = true } }));
            Assert.Equal(original, File.ReadAllBytes(MultiSyncDataProcessTests.SavedPath(removed)));

            var detached = host.Send("MultiSyncDataProcess", sign(true, "1234"))["output"]["processarray"][0];
            // A detached signature is decoded against the original content supplied separately.
            var detachedCms = new SignedCms(new ContentInfo(original), true);
            detachedCms.Decode(File.ReadAllBytes((string)detached["signfile"]["path"]));
            detachedCms.CheckSignature(true);

            // The data is encrypted to the certificate of the container just created, so the same
            // container can decrypt it below.
            var encrypted = MultiSyncDataProcessTests.SavedPath(host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(new Uri(source).AbsoluteUri, Host.TempDir(), "data.enc", extra: new
            {
                provider, decryptsession = Session("container", "1234"), process = new { usecrypt = true },
                recipient = new[] { new { caname = "testca", ca = server.Url + "ca.cer", crl = server.Url + "ca.crl", recipientcerturi = server.Url + "container.cer" } }
            })));
            Assert.NotEqual(original, File.ReadAllBytes(encrypted));
            var decrypted = host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(new Uri(encrypted).AbsoluteUri, Host.TempDir(), "plain.txt", extra: new
            {
                provider, decryptsession = Session("container", "1234"), decryptcert = new { usercerturi = server.Url + "container.cer" }, preprocess = new { usecrypt = true }
            }));
            Assert.Equal(original, File.ReadAllBytes(MultiSyncDataProcessTests.SavedPath(decrypted)));
        }
    }
}
