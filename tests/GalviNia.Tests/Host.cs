using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

// The programs under test share one X display and its windows: the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalviNia.Tests
{
    /// <summary>
    /// The program started as the browser starts it, under Mono, with a home folder of its own;
    /// commands go in and replies come out framed as native messaging frames them.
    /// </summary>
    sealed class Host : IDisposable
    {
        private static int cmdCounter;
        private readonly Process process;
        private readonly StringBuilder errors = new StringBuilder();

        public string Home { get; }
        public string PluginDir => Path.Combine(Home, ".config", "LorveVik", "plugin");

        public Host(string home = null, System.Collections.Generic.IDictionary<string, string> environment = null)
        {
            Home = home ?? TempDir();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalviNia.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            foreach (var variable in environment ?? new System.Collections.Generic.Dictionary<string, string>())
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            process = Process.Start(info);
            // The program's own error output is kept for a failing test to show.
            process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "galvinia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public bool HasExited => process.HasExited;

        public JObject Send(string cmdname, object input, string clientId = "test-client")
        {
            var cmdid = "cmd" + System.Threading.Interlocked.Increment(ref cmdCounter);
            var command = new JObject { ["clientId"] = clientId, ["cmdid"] = cmdid, ["cmdname"] = cmdname, ["input"] = input == null ? null : JToken.FromObject(input) };
            if (cmdname == null)
            {
                command.Remove("cmdname");
            }
            var data = Encoding.UTF8.GetBytes(command.ToString(Newtonsoft.Json.Formatting.None));
            var stdin = process.StandardInput.BaseStream;
            stdin.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stdin.Write(data, 0, data.Length);
            stdin.Flush();

            var reply = JObject.Parse(Encoding.UTF8.GetString(Read(BitConverter.ToInt32(Read(4), 0))));
            if ((string)reply["cmdid"] != cmdid)
            {
                throw new InvalidOperationException("Reply to another command: " + reply);
            }
            return reply;
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                // A program that stops answering fails the test instead of hanging it.
                var pending = process.StandardOutput.BaseStream.ReadAsync(buffer, read, count - read);
                if (!pending.Wait(TimeSpan.FromMinutes(2)))
                {
                    process.Kill();
                    throw new TimeoutException("The program gave no reply: " + errors);
                }
                int n = pending.Result;
                if (n <= 0)
                {
                    if (process.WaitForExit(5000))
                    {
                        process.WaitForExit();
                    }
                    throw new EndOfStreamException("The program closed its output: " + errors);
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Ends the input, as the browser does, and waits for the program to end.
        /// </summary>
        public bool Close()
        {
            process.StandardInput.Close();
            return process.WaitForExit(30000);
        }

        public void Dispose()
        {
            if (!process.HasExited && !Close())
            {
                process.Kill();
            }
        }
    }
}
