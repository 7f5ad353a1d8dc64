using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GalviNia.Tests
{
    /// <summary>
    /// The web stand-in (stubs/server/server.py) on 127.0.0.1 and a free port, serving Root and
    /// storing uploads in Uploads.
    /// </summary>
    sealed class WebServer : IDisposable
    {
        private readonly Process process;

        public string Root { get; } = Host.TempDir();
        public string Uploads { get; } = Host.TempDir();
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port + "/";

        /// <summary>
        /// Walks up from the test binary's directory and returns the path under the nearest
        /// ancestor that contains relativePath, so it works from any build output depth. Throws
        /// FileNotFoundException when no ancestor has it.
        /// </summary>
        public static string RepoFile(string relativePath)
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, relativePath)))
                {
                    return Path.Combine(dir.FullName, relativePath);
                }
            }
            throw new FileNotFoundException(relativePath);
        }

        public WebServer(string library = null)
        {
            var args = "\"" + RepoFile("stubs/server/server.py") + "\" --port 0 --root \"" + Root + "\" --uploads \"" + Uploads + "\"" + (library == null ? "" : " --library \"" + library + "\"");
            process = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Port 0 leaves the choice to the server. This blocks until the server prints its
            // first line, and the port is taken from the URL starting at the first "http" in it.
            var line = process.StandardOutput.ReadLine();
            Port = new Uri(line.Substring(line.IndexOf("http", StringComparison.Ordinal))).Port;
        }

        public void Dispose()
        {
            // Only the process is stopped; Root and Uploads stay on disk.
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
    }

    /// <summary>
    /// A listener that gives every request the same answer, for replies the stand-in never gives;
    /// headers are given as name, value pairs.
    /// </summary>
    sealed class OneReplyServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; }

        public OneReplyServer(int status, string body, params string[] headers)
        {
            // Binding a TcpListener to port 0 gets a free port from the system; it is released
            // before HttpListener claims the same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Each request is answered on its own, and a client that hangs up before the
                    // whole body is sent stops only its own answer.
                    Task.Run(() =>
                    {
                        try
                        {
                            // The request body is read to its end before the reply is written.
                            new StreamReader(context.Request.InputStream).ReadToEnd();
                            var data = Encoding.UTF8.GetBytes(body);
                            context.Response.StatusCode = status;
                            // Headers come as consecutive pairs: index i is the name and i+1 its
                            // value.
                            for (int i = 0; i < headers.Length; i += 2)
                            {
                                context.Response.Headers[headers[i]] = headers[i + 1];
                            }
                            context.Response.OutputStream.Write(data, 0, data.Length);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
