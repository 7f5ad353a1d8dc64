/*
 * Runs the provider of type 999 end to end. Its library archive comes from a local WebServer,
 * QueryCertificate makes the PSE folders, and a TestCa issues, publishes and revokes their
 * certificates. xUnit creates a new instance per test and calls Dispose after it, so each test has
 * its own server, CA and folder. The constructor publishes the CA certificate and CRL before any
 * request names them. Signing tests call NewPseWithCertificate first, because Sign and the
 * recipient entries use the certificate URL it returns.
 */
using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalviNia.Tests
{
    /// <summary>
    /// The Signalcom back end: the library downloaded from the web stand-in, PSE folders, and the
    /// certificates of a test CA.
    /// </summary>
    public class SignalcomTests : IDisposable
    {
        /// <summary>
        /// The server is given the library file that sits beside the test assemblies, and Provider
        /// points resourceurl at a .zip on that server.
        /// </summary>
        private readonly WebServer server = new WebServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mespro.dll"));
        private readonly TestCa ca = new TestCa();
        private readonly string dir = Host.TempDir();

        public SignalcomTests()
        {
            File.WriteAllBytes(Path.Combine(server.Root, "ca.cer"), ca.Certificate);
            File.WriteAllBytes(Path.Combine(server.Root, "ca.crl"), ca.Crl());
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private object Provider(bool reload = false) => new { type = 999, resourceurl = server.Url + "mespro.zip", isreload = reload };

        /// <summary>
        /// The CA certificate and CRL are fetched from the server by URL, so rewriting ca.crl there
        /// changes what later requests check against.
        /// </summary>
        private object Session(string pse, string pass, string acname = "testca") => new { psedir = pse, pass, acname, ca = server.Url + "ca.cer", crl = server.Url + "ca.crl" };

        private JObject Query(Host host, string pse, string pass, string name)
        {
            // The reply's output.certificate holds a PEM certificate request for a key made in the
            // PSE.
            return host.Send("QueryCertificate", new { provider = Provider(), querydata = new { psedir = pse, pass, qualifiedcert = false, commonname = name } });
        }

        /// <summary>A new PSE with a key and the URL of its certificate, issued by the test CA.</summary>
        private string NewPseWithCertificate(Host host, string pse, string pass, string name)
        {
            var reply = Query(host, pse, pass, name);
            Assert.True(0 == (int)reply["resultcode"], reply.ToString());
            // The CA issues the request and the certificate is published as the common name plus
            // .cer, which is how revoked.cer is found later.
            File.WriteAllBytes(Path.Combine(server.Root, name + ".cer"), ca.Issue((string)reply["output"]["certificate"]));
            return server.Url + name + ".cer";
        }

        private string Source(string text = "подписываемые данные")
        {
            // A Guid name keeps each source distinct within the shared test folder.
            var path = Path.Combine(dir, Guid.NewGuid() + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        private object Sign(string source, string target, string pse, string pass, string certUrl, bool separate, string acname = "testca")
        {
            // The merged process part adds the sign flags, while usecrypt and usecompress from
            // Input stay false.
            return MultiSyncDataProcessTests.Input(new Uri(source).AbsoluteUri, target, "signed.txt", extra: new
            {
                provider = Provider(),
                signsession = Session(pse, pass, acname),
                signcert = new { usercerturi = certUrl },
                process = new { usesign = true, useseparatesign = separate, useattrsign = true }
            });
        }

        [Fact]
        public void QueryCertificateMakesAPseAndRequestsInIt()
        {
            var pse = Path.Combine(dir, "pse");
            using (var host = new Host())
            {
                // The first query creates the PSE folder, masks.db3 included.
                var first = Query(host, pse, "пароль", "Первый");
                Assert.Contains("-----BEGIN CERTIFICATE REQUEST-----", (string)first["output"]["certificate"]);
                Assert.True(File.Exists(Path.Combine(pse, "masks.db3")));
                Assert.Contains("CN=Первый", new System.Security.Cryptography.X509Certificates.X509Certificate2(ca.Issue((string)first["output"]["certificate"])).Subject);

                var second = Query(host, pse, "пароль", "Второй");
                Assert.Equal(0, (int)second["resultcode"]);
                // After two queries there are two .pem files, so the second key is added beside
                // the first.
                Assert.Equal(2, Directory.GetFiles(pse, "*.pem").Length);

                // A wrong password for an existing PSE gives resultcode 90.
                Assert.Equal(90, (int)Query(host, pse, "не тот", "Третий")["resultcode"]);
            }
        }

        [Fact]
        public void AttachedDetachedAndUploadedSignaturesAndRemovingOne()
        {
            var pse = Path.Combine(dir, "pse");
            var source = Source();
            var original = File.ReadAllBytes(source);
            using (var host = new Host())
            {
                var cert = NewPseWithCertificate(host, pse, "пароль", "signer");

                var attached = MultiSyncDataProcessTests.SavedPath(host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), pse, "пароль", cert, false)));
                var cms = new SignedCms();
                cms.Decode(File.ReadAllBytes(attached));
                // CheckSignature(true) verifies the signature only, not the chain to the test CA.
                cms.CheckSignature(true);
                Assert.Equal(original, cms.ContentInfo.Content);

                var removed = MultiSyncDataProcessTests.Input(new Uri(attached).AbsoluteUri, Host.TempDir(), "plain.txt", extra: new { provider = Provider(), signsession = Session(pse, "пароль"), preprocess = new { removesign = true } });
                Assert.Equal(original, File.ReadAllBytes(MultiSyncDataProcessTests.SavedPath(host.Send("MultiSyncDataProcess", removed))));

                // With a separate signature the data file keeps the original bytes and the
                // signature goes into signfile.
                var detached = host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), pse, "пароль", cert, true))["output"]["processarray"][0];
                Assert.Equal(original, File.ReadAllBytes((string)detached["datafile"]["path"]));
                // detached: true makes SignedCms check the signature against the original bytes
                // given here.
                var detachedCms = new SignedCms(new ContentInfo(original), true);
                detachedCms.Decode(File.ReadAllBytes((string)detached["signfile"]["path"]));
                detachedCms.CheckSignature(true);

                // FromObject makes the request indexable so its targeturi can be switched to the
                // upload URL.
                var upload = JObject.FromObject(Sign(source, Host.TempDir(), pse, "пароль", cert, true));
                upload["sourcedata"]["targeturi"] = server.Url + "upload";
                var uploaded = host.Send("MultiSyncDataProcess", upload);
                Assert.Equal("SIGN", (string)uploaded["output"]["processarray"][0]["signfile"]["datatype"]);
                // The uploaded signature is stored as signed.sgn, the target name with a .sgn
                // extension.
                Assert.True(File.Exists(Path.Combine(server.Uploads, "signed.sgn")));
            }
        }

        [Fact]
        public void DataEncryptedToRecipientsIsDecryptedByEach()
        {
            var source = Source("секрет");
            using (var host = new Host())
            {
                var pse1 = Path.Combine(dir, "pse1");
                var pse2 = Path.Combine(dir, "pse2");
                var cert1 = NewPseWithCertificate(host, pse1, "один", "recipient1");
                var cert2 = NewPseWithCertificate(host, pse2, "два", "recipient2");
                Func<string, object> recipient = cert => new { caname = "testca", ca = server.Url + "ca.cer", crl = server.Url + "ca.crl", recipientcerturi = cert };

                // Encrypting still sends a decryptsession, here of the first PSE; toOne goes to
                // the first recipient, toBoth to both.
                var toOne = MultiSyncDataProcessTests.SavedPath(host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(new Uri(source).AbsoluteUri, Host.TempDir(), "one.enc", extra: new
                {
                    provider = Provider(), decryptsession = Session(pse1, "один"), process = new { usecrypt = true }, recipient = new[] { recipient(cert1) }
                })));
                var toBoth = MultiSyncDataProcessTests.SavedPath(host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(new Uri(source).AbsoluteUri, Host.TempDir(), "both.enc", extra: new
                {
                    provider = Provider(), decryptsession = Session(pse1, "один"), process = new { usecrypt = true }, recipient = new[] { recipient(cert1), recipient(cert2) }
                })));
                Assert.NotEqual(File.ReadAllBytes(source), File.ReadAllBytes(toBoth));

                // The two-recipient file is opened with the second PSE, so it shows that the
                // second recipient was added too.
                foreach (var (encrypted, pse, pass, cert) in new[] { (toOne, pse1, "один", cert1), (toBoth, pse2, "два", cert2) })
                {
                    var decrypted = host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(new Uri(encrypted).AbsoluteUri, Host.TempDir(), "plain.txt", extra: new
                    {
                        provider = Provider(), decryptsession = Session(pse, pass), decryptcert = new { usercerturi = cert }, preprocess = new { usecrypt = true }
                    }));
                    Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(MultiSyncDataProcessTests.SavedPath(decrypted)));
                }
            }
        }

        [Fact]
        public void ARevokedCertificateNeitherSignsNorIsARecipient()
        {
            var pse = Path.Combine(dir, "pse");
            var source = Source();
            using (var host = new Host())
            {
                var cert = NewPseWithCertificate(host, pse, "пароль", "revoked");
                // The CRL is rebuilt with the certificate just issued, so the later requests that
                // fetch ca.crl see it revoked.
                File.WriteAllBytes(Path.Combine(server.Root, "ca.crl"), ca.Crl(File.ReadAllBytes(Path.Combine(server.Root, "revoked.cer"))));

                var signed = host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), pse, "пароль", cert, false));
                Assert.Equal(50, (int)signed["resultcode"]);
                // Beside resultcode 50 the reply carries the library's code 12 in cryptlibcode.
                Assert.Equal(12, (int)signed["cryptlibcode"]);
                var encrypted = host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(new Uri(source).AbsoluteUri, Host.TempDir(), "data.enc", extra: new
                {
                    provider = Provider(), decryptsession = Session(pse, "пароль"), process = new { usecrypt = true },
                    recipient = new[] { new { caname = "testca", ca = server.Url + "ca.cer", crl = server.Url + "ca.crl", recipientcerturi = cert } }
                }));
                Assert.Equal(50, (int)encrypted["resultcode"]);
                Assert.Contains("[12] Add recipient FAILED", encrypted["errtree"].ToString());
            }
        }

        [Fact]
        public void ACertificateWithoutItsKeyAndAFolderWithoutAPseAreBadPsePaths()
        {
            var source = Source();
            using (var host = new Host())
            {
                var pse1 = Path.Combine(dir, "pse1");
                NewPseWithCertificate(host, pse1, "один", "own");
                var otherCert = NewPseWithCertificate(host, Path.Combine(dir, "pse2"), "два", "other");

                // pse1 holds only the key of own, not the key behind otherCert, and signing gives
                // 100.
                Assert.Equal(100, (int)host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), pse1, "один", otherCert, false))["resultcode"]);
                // A fresh temp folder holds no PSE at all, which also gives 100.
                Assert.Equal(100, (int)host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), Host.TempDir(), "один", otherCert, false, "other-ca"))["resultcode"]);
            }
        }

        [Fact]
        public void AnOpenSignSessionIsReusedWhileItsSettingsStayTheSame()
        {
            var pse = Path.Combine(dir, "pse");
            var other = Path.Combine(dir, "other");
            var source = Source();
            using (var host = new Host())
            {
                var cert = NewPseWithCertificate(host, pse, "пароль", "signer");
                var otherCert = NewPseWithCertificate(host, other, "пароль", "other");
                Assert.Equal(0, (int)host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), pse, "пароль", cert, false))["resultcode"]);

                // The password is compared too: another one opens the session anew and is checked.
                var refused = host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), pse, "не тот", cert, false));
                Assert.Equal(90, (int)refused["resultcode"]);
                Assert.Equal(169, (int)refused["cryptlibcode"]);
                // Signing with the right password right after the failure still succeeds.
                Assert.Equal(0, (int)host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), pse, "пароль", cert, false))["resultcode"]);

                // A key-access check opens another PSE with the same password, and the next signing
                // opens this one anew.
                var check = host.Send("MultiSyncDataProcess", new { provider = Provider(), signsession = Session(other, "пароль"), signcert = new { usercerturi = otherCert } });
                Assert.Equal(0, (int)check["resultcode"]);
                Assert.Equal(0, (int)host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), pse, "пароль", cert, false))["resultcode"]);
            }
        }

        [Fact]
        public void AKeyWithItsOwnPasswordIsOpenedWithThePsePassword()
        {
            // A key whose password is the PSE's, made by the program's library calls: the first
            // try without a key password gets 107, the second with the PSE password works.
            var pse = Path.Combine(dir, "pse");
            var request = Path.Combine(dir, "key.req");
            // The library is loaded directly from beside the test assemblies and finalized before
            // the host starts, so the PSE is already on disk when requests name it.
            CryptoLibraryNative.InitializeLibFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mespro.dll"));
            CryptoLibraryNative.Initializate(null);
            CryptoLibraryNative.GeneratePSE(pse, "пароль");
            // key.pem is written inside the PSE with the PSE password, and its request goes to
            // key.req for the CA.
            CryptoLibraryNative.NewPSEKeysGeneration(new CryptoLibraryDistinguishedInfo { CommonName = "own key password" }, false, pse, "пароль", Path.Combine(pse, "key.pem"), "пароль", request, false);
            // A key whose password is not the PSE's is added with both.
            var ownKey = Path.Combine(dir, "own.key");
            CryptoLibraryNative.NewPSEKeysGeneration(new CryptoLibraryDistinguishedInfo { CommonName = "another password" }, false, pse, "пароль", ownKey, "ключ", Path.Combine(dir, "own.req"), false);
            CryptoLibraryNative.AddPSEPrivateKey(pse, "пароль", ownKey, "ключ");
            CryptoLibraryNative.Finalizate();
            // Only key.req is issued, so the signing below uses key.pem while own.key also sits in
            // the PSE.
            File.WriteAllBytes(Path.Combine(server.Root, "own.cer"), ca.Issue(File.ReadAllText(request)));

            var source = Source();
            using (var host = new Host())
            {
                var signed = host.Send("MultiSyncDataProcess", Sign(source, Host.TempDir(), pse, "пароль", server.Url + "own.cer", false));
                Assert.True(0 == (int)signed["resultcode"], signed.ToString());
            }
        }

        [Fact]
        public void TheLibraryArchiveIsDownloadedOnceUnlessReloaded()
        {
            var home = Host.TempDir();
            var pse = Path.Combine(dir, "pse");
            using (var host = new Host(home))
            {
                // The first host with this home folder fetches the archive while the server is
                // running.
                Assert.Equal(0, (int)Query(host, pse, "пароль", "first")["resultcode"]);
            }
            var url = server.Url;
            // From here on the URL answers nothing, so the next host can only use what the first
            // run kept under the same home.
            server.Dispose();

            using (var host = new Host(home))
            {
                var reused = host.Send("QueryCertificate", new { provider = new { type = 999, resourceurl = url + "mespro.zip" }, querydata = new { psedir = pse, pass = "пароль", qualifiedcert = false, commonname = "second" } });
                Assert.Equal(0, (int)reused["resultcode"]);
            }
            using (var host = new Host(home))
            {
                // isreload asks for a new download, which fails on the closed server with 40 and a
                // (Network) entry.
                var reloaded = host.Send("QueryCertificate", new { provider = new { type = 999, resourceurl = url + "mespro.zip", isreload = true }, querydata = new { psedir = pse, pass = "пароль", qualifiedcert = false, commonname = "third" } });
                Assert.Equal(40, (int)reloaded["resultcode"]);
                Assert.Contains("(Network)", reloaded["errtree"].ToString());
            }
        }
    }
}
