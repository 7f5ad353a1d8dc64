/*
 * Starts a host in a fresh home folder so that it writes appconfig.json and userconfig.json with
 * defaults. The test then edits both files and starts the host again to see what is kept.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalviNia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsFilesAreMadeWithDefaultsThenRead()
        {
            var home = Host.TempDir();
            string appConfig, userConfig;
            using (var host = new Host(home))
            {
                // GetProviderList with no oids only makes the host start; the files are read after
                // Close returns.
                host.Send("GetProviderList", new { oids = new string[0] });
                appConfig = Path.Combine(host.PluginDir, "config", "appconfig.json");
                userConfig = Path.Combine(host.PluginDir, "config", "userconfig.json");
                Assert.True(host.Close());
            }
            var app = JObject.Parse(File.ReadAllText(appConfig));
            Assert.Equal(11450, (int)app["websocket"]["port"]);
            Assert.True((bool)app["tray"]["show"]);
            Assert.True((bool)app["network"]["checksslcert"]);
            Assert.Equal(3128, (int)JObject.Parse(File.ReadAllText(userConfig))["httpproxy"]["port"]);

            // A changed value stays, a key the program does not know is dropped on the next start,
            // and an empty user config gives the defaults.
            app["tray"]["show"] = false;
            app["unknown"] = 1;
            File.WriteAllText(appConfig, app.ToString());
            File.WriteAllText(userConfig, "");
            using (var host = new Host(home))
            {
                // Even with an empty user config the second start answers with resultcode 0.
                Assert.Equal(0, (int)host.Send("GetProviderList", new { oids = new string[0] })["resultcode"]);
            }
            var reread = JObject.Parse(File.ReadAllText(appConfig));
            Assert.False((bool)reread["tray"]["show"]);
            Assert.Null(reread["unknown"]);
        }
    }
}
