using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace GalviNia
{
    /// <summary>
    /// The program's start: reads the settings, opens the tray, starts the native-messaging host
    /// on a background task and runs the WinForms message loop on the main thread.
    /// </summary>
    public static class Root
    {
#if DEBUG
        public static bool Debug { get; } = true;
#else
        public static bool Debug { get; } = false;
#endif
        public static ConfigManager DCPConfig { get; private set; } = new ConfigManager();
        public static AppConfig AppCfg { get; private set; }
        public static string ClientId { get; private set; }
        public static string PluginVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        private static Control mainThread;
        private static TrayMenu trayMenu;

        [STAThread]
        public static void Main()
        {
            Logout.Write(logType.Info, "Start, version " + PluginVersion);
            AppCfg = new AppConfig(AppPath.AppConfig);
            DCPConfig.Initialize(AppPath.AppConfig);
            DCPConfig.InitializeProxyConfig(AppPath.UserConfig);
            NetworkManager.SetConfig(DCPConfig.NetWork, DCPConfig.Proxy);

            // A control made here ties ExecuteOnMainThread to this thread's message loop.
            mainThread = new Control();
            mainThread.CreateControl();

            trayMenu = new TrayMenu();
            trayMenu.Open();

            new StreamHost().Start();
            Application.Run();
            Logout.Write(logType.Info, "Stop");
        }

        public static void SetClientID(string clientId)
        {
            ClientId = clientId;
        }

        /// <summary>
        /// Runs the action on the main thread and waits for it; the dialogs need that thread.
        /// </summary>
        public static void ExecuteOnMainThread(Action action)
        {
            mainThread.Invoke(action);
        }

        public static void AsyncExecute(Action action)
        {
            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Logout.Write(logType.Fatal, e.ToString());
                }
            });
        }

        public static void CloseApp()
        {
            ExecuteOnMainThread(() =>
            {
                if (trayMenu != null && trayMenu.IsOpened)
                {
                    trayMenu.Close();
                }
                Application.ExitThread();
            });
        }

        /// <summary>
        /// The exception chain, outermost first, each with its reply code and message.
        /// </summary>
        public static JArray ParseExceptionTree(Exception error)
        {
            var tree = new JArray();
            for (var e = error; e != null; e = e.InnerException)
            {
                tree.Add(new JObject
                {
                    ["code"] = CommandErrors.GetErrorCode(e),
                    ["message"] = e.Message
                });
            }
            return tree;
        }
    }
}
