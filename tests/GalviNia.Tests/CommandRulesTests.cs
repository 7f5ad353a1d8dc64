/*
 * Runs commands in-process, straight from CommandFactoryReworked, so a failed parameter check
 * comes back as an InvalidParameterException rather than a reply. The tests check three things:
 * the factory returns one cached instance per known name, a value of the wrong JSON type is
 * refused with its path, and nulls, absent keys and unknown keys pass.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalviNia.Tests
{
    /// <summary>
    /// The parameter check that every command runs before it executes, through the factory.
    /// </summary>
    public class CommandRulesTests
    {
        private static void Run(string cmdname, string json)
        {
            // Newtonsoft's parser accepts the single-quoted JSON these tests write, and nothing
            // here catches, so a command's exception reaches the test directly.
            Commands.CommandFactoryReworked.getCommand(cmdname).ExecuteCommand(new CryptService(), "1", JToken.Parse(json));
        }

        [Fact]
        public void TheFactoryKnowsTheTenCommandsAndCachesThem()
        {
            foreach (var name in new[] { "QueryCertificate", "ReadFileAsBytes", "ReadFileAsString", "SelectDir", "SelectFile", "SelectSaveFilePath", "MultiSyncDataProcess", "GetProviderList", "GetClientCerts", "InstallCert" })
            {
                // Assert.Same checks identity, so a second lookup must return the very object the
                // first one did.
                Assert.Same(Commands.CommandFactoryReworked.getCommand(name), Commands.CommandFactoryReworked.getCommand(name));
            }
            // Lookup is by exact name: a suffixed name or null yields null, not an exception.
            Assert.Null(Commands.CommandFactoryReworked.getCommand("ReadFileAsBytesReworked"));
            Assert.Null(Commands.CommandFactoryReworked.getCommand(null));
        }

        [Theory]
        [InlineData("MultiSyncDataProcess", "{'sourcedata': 'text:'}", "sourcedata")]
        [InlineData("MultiSyncDataProcess", "{'process': {'usesign': 'yes'}}", "process.usesign")]
        [InlineData("MultiSyncDataProcess", "{'recipient': [{'caname': 'a'}, {'caname': 5}]}", "recipient[1].caname")]
        [InlineData("GetProviderList", "{'oids': '1.2.3'}", "oids")]
        [InlineData("GetClientCerts", "{'certsfilter': {'dn': 'CN=x'}}", "certsfilter.dn")]
        [InlineData("InstallCert", "{'update_cont': 1}", "update_cont")]
        public void AValueOfAnotherTypeIsRefusedWithItsPath(string cmdname, string json, string path)
        {
            var error = Assert.Throws<InvalidParameterException>(() => Run(cmdname, json));
            // Nested keys are joined with dots and array items are shown by index, as in
            // recipient[1].caname, and the path appears in square brackets.
            Assert.Contains("[" + path + "]", error.Message);
        }

        [Fact]
        public void NullAndAbsentValuesPassTheCheck()
        {
            var file = Path.Combine(Host.TempDir(), "f.txt");
            File.WriteAllText(file, "abc");
            // The 3-byte file is read from position 0 for 2 bytes, and the unknown extra key, with
            // its nested object, does not fail the check.
            Run("ReadFileAsBytes", "{'filepath': '" + file + "', 'position': 0, 'count': 2, 'extra': {'any': 1}}");
            // This works only because the factory returns the same cached instance that Run
            // executed, which still holds its output.
            Assert.Equal(2, Commands.CommandFactoryReworked.getCommand("ReadFileAsBytes").GetOutput()["count"]);

            // A JSON null sourceuri passes the check and is refused by the command itself.
            var error = Assert.Throws<InvalidParameterException>(() => Run("MultiSyncDataProcess", "{'sourcedata': {'sourceuri': null}}"));
            Assert.Contains("null", error.Message);
        }
    }
}
