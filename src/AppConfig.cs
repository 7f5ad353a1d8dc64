/*
 * Loads a JSON settings file (read and written as windows-1251) and fills in defaults for the
 * websocket port, the network SSL check and the tray options. When the stored file differs from
 * that normalized form, it writes the normalized form back. The constructor stores the path and
 * calls Update. Each section getter also calls Update, which rereads the file only when the last
 * attempt is over five minutes old, unless it is forced. appConfig holds the last parsed document,
 * and appConfigData derives a fresh normalized view from it on every access.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Cryptography;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace GalviNia
{
    public class AppConfig
    {
        /// <summary>
        /// Starts at a fixed past time so the first Update call is not skipped by the five-minute
        /// throttle.
        /// </summary>
        public DateTime AppConfigLastInit { get; private set; } = new DateTime(2020, 1, 1, 0, 0, 0);

        /// <summary>
        /// Last parsed document. It stays an empty object while the file is missing or the path is
        /// empty, so appConfigData then yields only defaults.
        /// </summary>
        JObject appConfig = new JObject();
        string appConfigPath = "";

        /// <summary>
        /// Rebuilt from the raw file content on every read. Missing or JSON-null keys get defaults:
        /// port 11450, checksslcert true, show true, each browser true. Keys not listed here are
        /// dropped. Adding keys to the returned objects does not change appConfig or the file.
        /// </summary>
        private JObject appConfigData
        {
            get
            {
                JToken websocket = isNull(appConfig["websocket"]) ? new JObject() : appConfig["websocket"];
                JToken network = isNull(appConfig["network"]) ? new JObject() : appConfig["network"];
                JToken tray = isNull(appConfig["tray"]) ? new JObject() : appConfig["tray"];
                // Read from the already-defaulted tray, so a missing tray section still resolves
                // to an empty object here.
                JToken linkBrowsers = isNull(tray["link_browsers"]) ? new JObject() : tray["link_browsers"];

                return new JObject()
                {
                    ["websocket"] = new JObject()
                    {
                        ["port"] = isNull(websocket["port"]) ? 11450 : websocket["port"],
                    },

                    ["network"] = new JObject()
                    {
                        ["checksslcert"] = isNull(network["checksslcert"]) ? true : network["checksslcert"],
                    },

                    ["tray"] = new JObject()
                    {
                        ["show"] = isNull(tray["show"]) ? true : tray["show"],
                        ["links"] = isNull(tray["links"]) ? new JObject() : tray["links"],
                        ["link_browsers"] = new JObject()
                        {
                            ["chrome"] = isNull(linkBrowsers["chrome"]) ? true : linkBrowsers["chrome"],
                            ["firefox"] = isNull(linkBrowsers["firefox"]) ? true : linkBrowsers["firefox"],
                            ["iexplorer"] = isNull(linkBrowsers["iexplorer"]) ? true : linkBrowsers["iexplorer"],
                        }
                    },
                };
            }
        }

        #region Пременные настроек
        /// <summary>
        /// Values can lag edits to the file by up to five minutes, because Update throttles
        /// rereads.
        /// </summary>
        public JObject WebSocket { get { Update(); return (JObject)appConfigData["websocket"]; } }
        public JObject NetWork { get { Update(); return (JObject)appConfigData["network"]; } }
        public JObject Tray { get { Update(); return (JObject)appConfigData["tray"]; } }
        #endregion

        #region Инициализация
        public AppConfig(string path)
        {
            // With no path, appConfigPath stays empty, so every later Update returns early and the
            // getters serve defaults only.
            if (String.IsNullOrEmpty(path))
            {
                Logout.Write(logType.Warn, "(ConfigManager) Путь к файлу конфигурации плагина не задан");
                return;
            }

            appConfigPath = path;
            Update();
        }
        #endregion

        public void Update(bool force = false)
        {
            // Example: after a load at 12:00, calls up to and including 12:05 are skipped; force
            // bypasses this check.
            if (!force && AppConfigLastInit.Add(new TimeSpan(0, 5, 0)) >= DateTime.Now)
            {
                Logout.Write(logType.Debug, "Skip app config update.");
                return;
            }
            if (string.IsNullOrEmpty(appConfigPath))
            {
                Logout.Write(logType.Debug, "Не возможно обновить конфигурацию. файл конфигурациии не инициализирован!");
                return;
            }

            try
            {
                // If the file is missing, appConfig keeps its previous contents, and the
                // comparison below writes the normalized data, creating the file.
                if (File.Exists(appConfigPath))
                {
                    Logout.Write(logType.Debug, $"Обновление данных конфигурации... (Path: {appConfigPath})");
                    string data = File.ReadAllText(appConfigPath, Encoding.GetEncoding("windows-1251"));
                    // The ?? keeps appConfig non-null when the deserializer returns null; content
                    // that is not a JSON object throws and is caught below.
                    appConfig = JsonConvert.DeserializeObject<JObject>(data) ?? new JObject();
                }
                else
                {
                    Logout.Write(logType.Warn, "(ConfigManager) Файл конфигурации не найден, будет создан новый.");
                }

                // Any extra, missing or null key makes these differ, so the file is rewritten with
                // only the known keys and defaults.
                if (!JToken.DeepEquals(appConfig, appConfigData))
                {
                    SaveConfig(appConfigPath, appConfigData);
                }

                AppConfigLastInit = DateTime.Now;
            }
            catch (Exception e)
            {
                Logout.Write(logType.Error, $"Read app config file failed: {e.ToString()}");
                // Also set on failure, so a broken file is retried at most every five minutes
                // instead of on every getter call.
                AppConfigLastInit = DateTime.Now;
            }
        }

        private void SaveConfig(string configPath, JObject data)
        {
            // GetFullPath resolves a bare file name against the current directory, so
            // GetDirectoryName yields a real folder for CreateDirectory.
            string folderPath = Path.GetDirectoryName(Path.GetFullPath(configPath));
            string configData = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);

            Logout.Write(logType.Debug, $"Создание файла конфигурации: {configPath}");
            Directory.CreateDirectory(folderPath);

            File.WriteAllText(configPath, configData, Encoding.GetEncoding("windows-1251"));
        }
        /// <summary>
        /// Treats both an absent key (C# null) and an explicit JSON null as missing, so "port":
        /// null becomes 11450.
        /// </summary>
        private bool isNull(JToken obj)
        {
            return obj == null || obj.Type == JTokenType.Null;
        } 
    }
}
