/*
 * Runs MultiSyncDataProcess over HTTP against local servers. The cases are downloads named by the
 * server and zipped, uploads whose server error comes back in the error tree, checksum headers
 * that fail a download, and a proxy taken from the user config. WebServer serves files from its
 * Root folder and keeps uploads in Uploads. Each OneReplyServer is built with the status, body and
 * optional header it replies with.
 */
using System;
using System.IO;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalviNia.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void ADownloadIsNamedByTheServerZippedAndSaved()
        {
            var target = Host.TempDir();
            using (var server = new WebServer())
            using (var host = new Host())
            {
                File.WriteAllText(Path.Combine(server.Root, "Счёт №5.txt"), "данные с сервера");
                // The target file name is left empty and the URL ends in the file's name, so the
                // saved file keeps the server's name; zip compression adds no extension to it.
                var saved = MultiSyncDataProcessTests.SavedPath(host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(server.Url + "Счёт №5.txt", target, "", compress: "zip")));
                Assert.Equal(Path.Combine(target, "Счёт №5.txt"), saved);
                // The saved file is a zip archive with an entry of the same name holding the
                // server file's bytes.
                using (var zip = ZipFile.Read(saved))
                using (var entry = new MemoryStream())
                {
                    zip["Счёт №5.txt"].Extract(entry);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(server.Root, "Счёт №5.txt")), entry.ToArray());
                }

                var missing = host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(server.Url + "absent.txt", target, ""));
                // A file the server lacks gives resultcode 70, with the request path in the error
                // tree.
                Assert.Equal(70, (int)missing["resultcode"]);
                Assert.Contains("File not found: /absent.txt", missing["errtree"].ToString());
            }

            // A file name without quotes names the file too.
            using (var server = new OneReplyServer(200, "тело", "Content-Disposition", "attachment; filename=plain.txt"))
            using (var host = new Host())
            {
                // The URL ends in x, so the name plain.txt can only come from the unquoted
                // Content-Disposition filename.
                var saved = MultiSyncDataProcessTests.SavedPath(host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(server.Url + "x", target, "")));
                Assert.Equal(Path.Combine(target, "plain.txt"), saved);
            }
        }

        [Fact]
        public void AnUploadCarriesItsHeadersAndTheServersErrorComesBack()
        {
            var source = Path.Combine(Host.TempDir(), "source.txt");
            File.WriteAllText(source, "для отправки");
            using (var server = new WebServer())
            using (var refusing = new OneReplyServer(500, "{\"result\":\"77\",\"message\":\"Нет места\"}"))
            using (var host = new Host())
            {
                // extra replaces the file target with an HTTP URL, so the data is uploaded and the
                // temp folder given to Input goes unused.
                var reply = host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(new Uri(source).AbsoluteUri, Host.TempDir(), "отчёт.txt", extra: new { sourcedata = new { targeturi = server.Url + "upload" } }));
                Assert.True(0 == (int)reply["resultcode"], reply.ToString());
                var data = reply["output"]["processarray"][0]["datafile"];
                Assert.Equal("отчёт.txt", (string)data["name"]);
                Assert.Equal("DATA", (string)data["datatype"]);
                Assert.NotEmpty((string)data["guid"]);
                // The server stores the upload under the target file name, byte for byte.
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(server.Uploads, "отчёт.txt")));

                // The refusing server answers with status 500 and a JSON body whose result and
                // message fields reappear in the error tree.
                var refused = host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(new Uri(source).AbsoluteUri, Host.TempDir(), "x.txt", extra: new { sourcedata = new { targeturi = refusing.Url } }));
                Assert.Equal(70, (int)refused["resultcode"]);
                Assert.Contains("Result: 77 Message: Нет места", refused["errtree"].ToString());
            }
        }

        [Fact]
        public void ADownloadWhoseChecksumDoesNotMatchFails()
        {
            // The test expects the CRC32 header value 1 not to match the body, which fails the
            // download with resultcode 70.
            using (var server = new OneReplyServer(200, "тело", "CRC32", "1"))
            using (var host = new Host())
            {
                var reply = host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(server.Url + "file.txt", Host.TempDir(), "file.txt"));
                Assert.Equal(70, (int)reply["resultcode"]);
                Assert.Contains("Контрольные суммы", reply["errtree"].ToString());
            }
        }

        [Fact]
        public void AResponseThatFailsItsChecksFreesItsConnection()
        {
            // 1 << 20 gives a body of 1,048,576 characters, and the CRC32 value abc is not a
            // number.
            using (var server = new OneReplyServer(200, new string('x', 1 << 20), "CRC32", "abc"))
            using (var host = new Host())
            {
                // More failed downloads than the connections a host may hold at once: each fails
                // on its header, none waits for a connection.
                for (int i = 0; i < 3; i++)
                {
                    var reply = host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input(server.Url + "file.txt", Host.TempDir(), "file.txt"));
                    Assert.Equal(70, (int)reply["resultcode"]);
                    // This is the .NET FormatException text, so each failure comes from parsing
                    // the header value rather than from comparing sums.
                    Assert.Contains("Input string was not in a correct format", reply["errtree"].ToString());
                }
            }
        }

        [Fact]
        public void RequestsGoThroughTheProxyOfTheUserConfig()
        {
            var home = Host.TempDir();
            var target = Host.TempDir();
            using (var proxy = new WebServer())
            {
                File.WriteAllText(Path.Combine(proxy.Root, "remote.txt"), "через прокси");
                // The user config is written under the home folder before the Host that receives
                // that folder is created.
                var userConfig = Path.Combine(home, ".config", "LorveVik", "plugin", "config", "userconfig.json");
                Directory.CreateDirectory(Path.GetDirectoryName(userConfig));
                // The proxy points at the local WebServer, which answers the proxied request for
                // remote.txt from its own Root.
                File.WriteAllText(userConfig, new JObject { ["httpproxy"] = new JObject { ["host"] = "127.0.0.1", ["port"] = proxy.Port, ["usesystem"] = false } }.ToString());
                using (var host = new Host(home))
                {
                    // The host name is not resolvable: only the proxy can answer.
                    var saved = MultiSyncDataProcessTests.SavedPath(host.Send("MultiSyncDataProcess", MultiSyncDataProcessTests.Input("http://files.invalid/remote.txt", target, "")));
                    Assert.Equal("через прокси", File.ReadAllText(saved));
                }
            }
        }
    }
}
