using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace GalviNia.Tests
{
    /// <summary>
    /// The X display the tests run on (xvfb-run): its windows, the keyboard and the mouse.
    /// </summary>
    static class Display
    {
        public static string Run(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            info.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static string Windows() => Run("xwininfo", "-root -tree");

        /// <summary>
        /// Waits until a window (or a control of one) of that name is shown, and puts the pointer
        /// on it, so that the keyboard goes to it (there is no window manager).
        /// </summary>
        public static void WaitFor(string name)
        {
            var pattern = new Regex("\"" + Regex.Escape(name) + "\".*?(\\d+)x(\\d+)\\+-?\\d+\\+-?\\d+\\s+\\+(-?\\d+)\\+(-?\\d+)");
            Match window = null;
            for (int i = 0; i < 200 && !(window = pattern.Match(Windows())).Success; i++)
            {
                Thread.Sleep(100);
            }
            if (!window.Success)
            {
                throw new TimeoutException("No window " + name);
            }
            int x = int.Parse(window.Groups[3].Value) + int.Parse(window.Groups[1].Value) / 2;
            int y = int.Parse(window.Groups[4].Value) + int.Parse(window.Groups[2].Value) / 2;
            Thread.Sleep(500);
            Run("xdotool", "mousemove " + x + " " + y);
        }

        public static void Keys(params string[] keys)
        {
            foreach (var key in keys)
            {
                Run("xdotool", "key " + key);
                Thread.Sleep(300);
            }
        }

        public static void Type(string text)
        {
            Run("xdotool", "type --delay 30 \"" + text.Replace("\"", "\\\"") + "\"");
        }
    }

    /// <summary>
    /// An X system tray (trayer) at the top right of the screen, whose icon the tests right-click.
    /// </summary>
    sealed class SystemTray : IDisposable
    {
        private readonly Process trayer = Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype pixel --width 200 --heighttype pixel --height 24") { UseShellExecute = false });

        public SystemTray()
        {
            Display.WaitFor("panel");
        }

        /// <summary>The program's icon embedded in the tray: its position, or nothing.</summary>
        private Match Icon()
        {
            var windows = Display.Windows();
            return Regex.Match(windows.Substring(windows.IndexOf("\"panel\"", StringComparison.Ordinal)), "24x24\\+0\\+0\\s+\\+(\\d+)\\+(\\d+)");
        }

        /// <summary>Waits (up to the seconds given) for the icon to be there, or not.</summary>
        public bool HasIcon(bool expected, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10 && Icon().Success != expected; i++)
            {
                Thread.Sleep(100);
            }
            return Icon().Success;
        }

        public void RightClickIcon()
        {
            Assert.True(HasIcon(true), "No tray icon");
            var icon = Icon();
            Display.Run("xdotool", "mousemove " + (int.Parse(icon.Groups[1].Value) + 12) + " " + (int.Parse(icon.Groups[2].Value) + 12) + " click 3");
            Thread.Sleep(1000);
        }

        public void Dispose()
        {
            trayer.Kill();
            trayer.WaitForExit();
        }
    }
}
