/*
 * Sends MultiSyncDataProcess requests that need no provider and checks what they save. The cases
 * are text sources, a zip or gzip round trip, a multi-entry archive unpacked into a folder, and
 * requests refused for a missing part, a missing file or a name outside the target folder. The
 * network and signing tests reuse Input to build their requests and SavedPath to read their
 * replies.
 */
using System;
using System.IO;
using System.Text;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalviNia.Tests
{
    public class MultiSyncDataProcessTests
    {
        /// <summary>
        /// Each usecompress flag is true exactly when its algorithm is given, so compress: "zip"
        /// turns on compression in the process part only. The target folder is sent as an absolute
        /// file URI.
        /// </summary>
        internal static object Input(string sourceUri, string targetDir, string targetFileName, string decompress = null, string compress = null, object extra = null)
        {
            var input = JObject.FromObject(new
            {
                sourcedata = new { sourceuri = sourceUri, targeturi = new Uri(targetDir).AbsoluteUri, targetfilename = targetFileName },
                preprocess = new { removesign = false, usecrypt = false, usecompress = decompress != null, compressalg = decompress },
                process = new { usesign = false, useseparatesign = false, usecrypt = false, usecompress = compress != null, compressalg = compress }
            });
            // Merge folds extra in key by key. For example, extra: new { process = new { usesign =
            // true } } turns signing on while the other process flags built above stay false, and
            // a sourcedata.targeturi in extra replaces only the target.
            if (extra != null)
            {
                input.Merge(JObject.FromObject(extra));
            }
            return input;
        }

        internal static string SavedPath(JObject reply, int index = 0)
        {
            // The reply text is the assertion message, so a failed request shows its codes and
            // error tree rather than a bare false.
            Assert.True(0 == (int)reply["resultcode"], reply.ToString());
            // index selects one processarray entry; an archive of several files yields one entry
            // per file.
            return (string)reply["output"]["processarray"][index]["datafile"]["path"];
        }

        [Fact]
        public void TextSourcesAreSavedToAFolderWithoutAProvider()
        {
            var target = Host.TempDir();
            using (var host = new Host())
            {
                // The request has only a sourcedata part: with sourceuri "text:" the text field
                // itself is the data.
                var plain = host.Send("MultiSyncDataProcess", new { sourcedata = new { sourceuri = "text:", text = "простой текст", inbase64 = false, targeturi = new Uri(target).AbsoluteUri, targetfilename = "plain.txt" } });
                Assert.Equal("простой текст", File.ReadAllText(SavedPath(plain), Encoding.UTF8));

                var base64 = host.Send("MultiSyncDataProcess", new { sourcedata = new { sourceuri = "text:", text = Convert.ToBase64String(Encoding.UTF8.GetBytes("из base64")), inbase64 = true, targeturi = new Uri(target).AbsoluteUri, targetfilename = "b64.txt" } });
                // The saved path is the target folder joined with the target file name.
                Assert.Equal(Path.Combine(target, "b64.txt"), SavedPath(base64));
                Assert.Equal("из base64", File.ReadAllText(SavedPath(base64), Encoding.UTF8));
            }
        }

        [Theory]
        [InlineData("zip")]
        [InlineData("gzip")]
        public void AFileIsCompressedAndDecompressedBack(string alg)
        {
            var dir = Host.TempDir();
            var source = Path.Combine(dir, "source.txt");
            File.WriteAllText(source, "данные для сжатия");
            using (var host = new Host())
            {
                var packed = SavedPath(host.Send("MultiSyncDataProcess", Input(new Uri(source).AbsoluteUri, dir, "packed." + alg, compress: alg)));
                // This only checks that the bytes changed; the second request shows the packed
                // file really is data in that format by unpacking it with the same algorithm.
                Assert.NotEqual(File.ReadAllBytes(source), File.ReadAllBytes(packed));

                var unpacked = SavedPath(host.Send("MultiSyncDataProcess", Input(new Uri(packed).AbsoluteUri, dir, "unpacked.txt", decompress: alg)));
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(unpacked));
            }
        }

        [Fact]
        public void AnArchiveOfSeveralFilesGoesIntoASubfolder()
        {
            var dir = Host.TempDir();
            var archive = Path.Combine(dir, "several.zip");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("docs/one.txt", "первый");
                zip.AddEntry("two.txt", "второй");
                zip.Save(archive);
            }
            using (var host = new Host())
            {
                var reply = host.Send("MultiSyncDataProcess", Input(new Uri(archive).AbsoluteUri, dir, "bundle.zip", decompress: "zip"));
                // With the target name bundle.zip the entries land in a bundle folder, and the
                // archive's docs/ folder is not kept: docs/one.txt becomes bundle/one.txt.
                Assert.Equal(Path.Combine(dir, "bundle", "one.txt"), SavedPath(reply, 0));
                Assert.Equal("первый", File.ReadAllText(SavedPath(reply, 0)));
                // Entries come back in the order they were added to the archive, so index 1 is
                // two.txt.
                Assert.Equal("второй", File.ReadAllText(SavedPath(reply, 1)));

                // Without a target file name the files go into the target folder itself.
                var target = Host.TempDir();
                var unnamed = host.Send("MultiSyncDataProcess", Input(new Uri(archive).AbsoluteUri, target, null, decompress: "zip"));
                Assert.Equal(Path.Combine(target, "two.txt"), SavedPath(unnamed, 1));
            }
        }

        [Fact]
        public void MissingPartsAndMissingFilesAreRefused()
        {
            var dir = Host.TempDir();
            using (var host = new Host())
            {
                // The process part and the target file name are both left out; the error message
                // names the missing part after a dash.
                var noProcess = host.Send("MultiSyncDataProcess", new { sourcedata = new { sourceuri = "file:///etc/hostname", targeturi = new Uri(dir).AbsoluteUri }, preprocess = new { removesign = false, usecrypt = false, usecompress = false } });
                Assert.Equal(50, (int)noProcess["resultcode"]);
                Assert.Contains("- process", (string)noProcess["errmsg"]);

                // usesign is turned on by the merge while the request carries no provider.
                var signWithoutProvider = host.Send("MultiSyncDataProcess", Input("file:///etc/hostname", dir, "x", extra: new { process = new { usesign = true } }));
                Assert.Contains("- provider", (string)signWithoutProvider["errmsg"]);

                var missing = host.Send("MultiSyncDataProcess", Input(new Uri(Path.Combine(dir, "absent.txt")).AbsoluteUri, dir, "x"));
                Assert.Equal(50, (int)missing["resultcode"]);

                // A target name that climbs out of the target folder with .. is refused rather
                // than written next to it.
                var escape = host.Send("MultiSyncDataProcess", Input("file:///etc/hostname", dir, "../escaped.txt"));
                Assert.Equal(50, (int)escape["resultcode"]);
            }
        }
    }
}
