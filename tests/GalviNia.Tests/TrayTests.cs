/*
 * End-to-end tests of the tray icon menu. Each test writes a tray section into the application
 * config, starts the host with an environment that points Mono's registry and PATH at test
 * directories, and sends GetProviderList before touching the tray. Menu items are chosen by
 * sending key names to the display. Results are read from the log that the stub programs append
 * to, one line per program started, or from whether the host exits or the icon shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalviNia.Tests
{
    /// <summary>
    /// The tray icon's menu, opened on an X system tray and worked from the keyboard; the programs
    /// it starts are the stand-ins in stubs/programs, which record what they are asked to open.
    /// </summary>
    public class TrayTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own home, registry and log.
        /// </summary>
        private readonly string home = Host.TempDir();
        private string AppConfig => Path.Combine(home, ".config", "LorveVik", "plugin", "config", "appconfig.json");
        private string OpenedLog => Path.Combine(home, "opened.log");

        /// <summary>
        /// The stubs directory goes first in PATH, so programs that the menu starts by bare name
        /// resolve to the stubs before any others.
        /// </summary>
        private Dictionary<string, string> Environment => new Dictionary<string, string>
        {
            ["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry"),
            ["PATH"] = Path.GetDirectoryName(WebServer.RepoFile("stubs/programs/opener")) + ":" + System.Environment.GetEnvironmentVariable("PATH"),
            ["OPENED_LOG"] = OpenedLog
        };

        private void Configure(object tray)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppConfig));
            // The whole file is rewritten with only the tray section, serialized from the
            // anonymous object, in windows-1251 encoding.
            File.WriteAllText(AppConfig, new JObject { ["tray"] = JObject.FromObject(tray) }.ToString(), Encoding.GetEncoding("windows-1251"));
        }

        /// <summary>An open command for the browser in Mono's emulated registry, where TrayMenu looks.</summary>
        private void Register(string exe, string command)
        {
            // The directory path and its values.xml mirror the key's default string value under
            // applications\<exe>\shell\open\command.
            var key = Path.Combine(home, "registry", "ClassesRoot", "applications", exe, "shell", "open", "command");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), new System.Xml.Linq.XElement("values", new System.Xml.Linq.XElement("value", new System.Xml.Linq.XAttribute("name", ""), new System.Xml.Linq.XAttribute("type", "string"), command)).ToString());
        }

        private string WaitOpened(int lines)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, until the log holds at least the
            // given number of lines. The count is cumulative within a test, so the second opening
            // waits for 2. On timeout the read below throws if the log is absent, or returns an
            // older last line and the assertion fails.
            for (int i = 0; i < 100 && (!File.Exists(OpenedLog) || File.ReadAllLines(OpenedLog).Length < lines); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllLines(OpenedLog).Last();
        }

        [Fact]
        public void LinksOpenInTheBrowsersThatAreFound()
        {
            Configure(new { links = new JObject { ["Портал"] = "https://portal.example/", ["Почта"] = "https://mail.example/" } });
            Register("chrome.exe", "\"" + WebServer.RepoFile("stubs/programs/chrome") + "\" \"%1\"");
            // Registered by bare name, so the command resolves through PATH to the stub.
            Register("iexplore.exe", "iexplore.exe");
            using (var tray = new SystemTray())
            using (var host = new Host(home, Environment))
            {
                host.Send("GetProviderList", new { oids = new string[0] });

                // Firefox is not found: its entry does nothing, and the menu stays open.
                tray.RightClickIcon();
                Display.Keys("Down", "Right", "Down", "Return", "Down", "Return");
                Assert.Equal("iexplore https://portal.example/", WaitOpened(1));
                // Exactly one line shows that the unfound browser's entry started nothing.
                Assert.Single(File.ReadAllLines(OpenedLog));

                tray.RightClickIcon();
                Display.Keys("Down", "Down", "Right", "Return");
                Assert.Equal("chrome https://mail.example/", WaitOpened(2));
            }
        }

        [Fact]
        public void SettingsLogAboutAndClose()
        {
            Configure(new { links = new JObject() });
            using (var tray = new SystemTray())
            using (var host = new Host(home, Environment))
            {
                host.Send("GetProviderList", new { oids = new string[0] });

                tray.RightClickIcon();
                Display.Keys("Down", "Right", "Return");
                Assert.Equal("notepad.exe " + AppConfig, WaitOpened(1));

                tray.RightClickIcon();
                Display.Keys("Down", "Right", "Down");
                Display.Keys("Return");
                Assert.Equal("notepad.exe " + Path.Combine(home, ".config", "LorveVik", "plugin", "config", "userconfig.json"), WaitOpened(2));

                tray.RightClickIcon();
                Display.Keys("Down", "Down", "Return");
                Assert.Equal("explorer " + Path.Combine(home, ".config", "LorveVik", "plugin", "log"), WaitOpened(3));

                tray.RightClickIcon();
                Display.Keys("Down", "Down", "Down", "Return");
                Display.WaitFor("О программе");
                Display.Keys("Return");

                tray.RightClickIcon();
                // Up then Return selects the entry that ends the host; the loop waits up to about
                // ten seconds for it to exit.
                Display.Keys("Up", "Return");
                for (int i = 0; i < 100 && !host.HasExited; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(host.HasExited);
            }
        }

        [Fact]
        public void TheIconIsNotShownOrHidden()
        {
            Configure(new { show = false });
            using (var tray = new SystemTray())
            {
                using (var host = new Host(home, Environment))
                {
                    host.Send("GetProviderList", new { oids = new string[0] });
                    Assert.False(tray.HasIcon(true, 3));
                }

                Configure(new { show = true });
                using (var host = new Host(home, Environment))
                {
                    tray.RightClickIcon();
                    Display.Keys("Up", "Up", "Return");
                    Assert.False(tray.HasIcon(false));
                    // The icon was hidden from its own menu, yet the host still answers a request
                    // with result code 0, so hiding does not end it.
                    Assert.Equal(0, (int)host.Send("GetProviderList", new { oids = new string[0] })["resultcode"]);
                }
            }
        }
    }
}
