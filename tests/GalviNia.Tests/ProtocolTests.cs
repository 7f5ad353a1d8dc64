/*
 * Checks the reply protocol through Host.Send. Every command gets a reply, errors carry a
 * resultcode and an errtree, and once one client id has set up the service, a request under
 * another id is refused.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalviNia.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void EachCommandGetsItsReplyAndErrorsCarryTheirCodes()
        {
            using (var host = new Host())
            {
                // A command without its name is answered, and the next one is read.
                Assert.Equal(10, (int)host.Send(null, new { })["resultcode"]);

                // An unknown name gives 10 both as resultcode and as the code of the first errtree
                // entry.
                var unknown = host.Send("NoSuchCommand", new { });
                Assert.Equal(10, (int)unknown["resultcode"]);
                Assert.StartsWith("[Plugin Error]", (string)unknown["errmsg"]);
                Assert.Equal(10, (int)unknown["errtree"][0]["code"]);

                // position is sent as a string where a number is expected, and errmsg names that
                // field.
                var wrongType = host.Send("ReadFileAsBytes", new { filepath = "/x", position = "zero", count = 1 });
                Assert.Equal(30, (int)wrongType["resultcode"]);
                Assert.Contains("position", (string)wrongType["errmsg"]);

                // The read charset names no encoding; the test expects resultcode 999 with two
                // errtree entries.
                var unknownError = host.Send("ReadFileAsString", new { filepath = "/etc/hostname", position = 0, count = 1, readcharset = "no-such-charset", tansfercharset = "utf-8" });
                Assert.Equal(999, (int)unknownError["resultcode"]);
                Assert.Equal(2, ((JArray)unknownError["errtree"]).Count);

                // Close still reports true after all the failed commands above.
                Assert.True(host.Close());
            }
        }

        [Fact]
        public void AnotherClientIdIsRefusedOnceTheServiceIsInitialized()
        {
            using (var host = new Host())
            {
                // A provider in the request initializes the service; the text is then just saved.
                var first = host.Send("MultiSyncDataProcess", new
                {
                    provider = new { type = 24 },
                    sourcedata = new { sourceuri = "text:", text = "x", inbase64 = false, targeturi = new System.Uri(Host.TempDir()).AbsoluteUri },
                    preprocess = new { removesign = false, usecrypt = false, usecompress = false },
                    process = new { usesign = false, useseparatesign = false, usecrypt = false, usecompress = false }
                }, "first");
                Assert.Equal(0, (int)first["resultcode"]);

                // The refusal to the second id names the first one in clientid.
                var other = host.Send("GetProviderList", new { oids = new string[0] }, "second");
                Assert.Equal(20, (int)other["resultcode"]);
                Assert.Equal("first", (string)other["clientid"]);
            }
        }
    }
}
