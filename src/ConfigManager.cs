/*
 * Holds two JSON settings documents, a general one and a proxy one, each loaded from its own file
 * and read through getters that fill in defaults. Initialize and InitializeProxyConfig store a
 * path and then call the matching update method. That method either reads the file into the
 * in-memory JObject or, when the file is absent, creates it from the current getter output. The
 * WebSocket, NetWork and Proxy getters build a new JObject on each call from whatever was last
 * loaded. Until a path is set, the update methods only log and return, and the getters serve
 * defaults.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace GalviNia
{
    public class ConfigManager
    {
        /// <summary>
        /// Replaced as a whole by ConfigUpdate on each successful read. It starts empty, so the
        /// getters return defaults before any file is loaded.
        /// </summary>
        JObject config = new JObject(); // Файл конфигурации
        JObject proxyConfig = new JObject(); // Конфигурация ProxyClient

        /// <summary>
        /// Stays empty until Initialize receives a non-empty path. ConfigUpdate checks it and
        /// refuses to run before that.
        /// </summary>
        string configPath = ""; // Путь к файлу конфигурации
        string proxyConfigPath = ""; // Путь к файлу конфигурации proxy

        /// <summary>
        /// Set only after a file was actually read; creating a missing file leaves it unchanged. It
        /// starts at a fixed value rather than the current time.
        /// </summary>
        public DateTime ConfigLastInit { get; private set; } = new DateTime(2020, 1, 1);       // Время последнего обновления конфигурации
        public DateTime ProxyLastInit { get; private set; } = new DateTime(2020, 1, 1);        // Время последнего обновления конфигурации proxy


        /// <summary>
        /// A missing or JSON-null websocket section is treated as an empty object, so the inner
        /// lookup still works. Each key falls back to a default, e.g. a file with {"websocket":{}}
        /// yields {"port":11450}.
        /// </summary>
        public JObject WebSocket
        {
            get
            {
                JToken ws = isNull(config["websocket"]) ? new JObject() : config["websocket"];
                return new JObject()
                {
                    ["port"] = isNull(ws["port"]) ? 11450 : ws["port"]
                };
            }
        }

        public JObject NetWork
        {
            get
            {
                JToken nw = isNull(config["network"]) ? new JObject() : config["network"];
                return new JObject()
                {
                    ["checksslcert"] = isNull(nw["checksslcert"]) ? true : nw["checksslcert"],
                };
            }
        }

        /// <summary>
        /// The values are wrapped under "httpproxy", the same shape the getter reads from, so a
        /// file created from this output loads back into the same keys. Defaults are an empty host,
        /// login and password, port 3128, and both usesystem flags true.
        /// </summary>
        public JObject Proxy
        {
            get
            {
                JToken http = isNull(proxyConfig["httpproxy"]) ? new JObject() : proxyConfig["httpproxy"];
                return new JObject()
                {
                    ["httpproxy"] = new JObject()
                    {
                        ["host"] = isNull(http["host"]) ? "" : http["host"],
                        ["port"] = isNull(http["port"]) ? 3128 : http["port"],
                        ["login"] = isNull(http["login"]) ? "" : http["login"],
                        ["password"] = isNull(http["password"]) ? "" : http["password"],
                        ["usesystem"] = isNull(http["usesystem"]) ? true : http["usesystem"],
                        ["usesystemcredentials"] = isNull(http["usesystemcredentials"]) ? true : http["usesystemcredentials"],
                    }
                };
            }
        }

        /// <summary>
        /// Reads the main file into config. Any exception, such as an unreadable file or invalid
        /// JSON, is logged and leaves the previous config and ConfigLastInit unchanged.
        /// </summary>
        public void ConfigUpdate()
        {
            if (string.IsNullOrEmpty(configPath))
            {
                Logout.Write(logType.Debug, "Попытка обновить конфигурацию, файл конфигурациии не инициализирован!");
                return;
            }

            try
            {
                if (!File.Exists(configPath)) // Конфига нет -> запишем текущие настройки
                {
                    Logout.Write(logType.Warn, "(ConfigManager) Файл конфигурации не найден, будет создан новый.");
                    // GetFullPath runs first so that a bare file name resolves to the current
                    // directory. GetDirectoryName of a bare name is empty, and CreateDirectory
                    // rejects an empty path.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configPath))); // создание папки
                    // Only the websocket and network sections are written, with values taken from
                    // the getters. A fresh file therefore holds defaults, or whatever was loaded
                    // before the file went missing.
                    string fileData = JsonConvert.SerializeObject(new JObject() // сериализация конфигурационных данных
                    {
                        ["websocket"] = WebSocket,
                        ["network"] = NetWork
                    }, Formatting.Indented);
                    File.WriteAllText(configPath, fileData); // сохранение конфигурационных данных
                    return;
                }

                // Конфиг есть -> читаем его
                Logout.Write(logType.Debug, "Обновление данных конфигурации... (Path: " + configPath + ")");
                var fileText = File.ReadAllText(configPath);

                // An empty file deserializes to null, which becomes an empty object so the getters
                // fall back to defaults.
                config = JsonConvert.DeserializeObject<JObject>(fileText) ?? new JObject();

                ConfigLastInit = DateTime.Now; // Время последнего обновления конфигурации
            }
            catch (Exception e)
            {
                Logout.Write(logType.Error, "Read config file failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Mirrors ConfigUpdate for proxyConfig and ProxyLastInit. Here the created file is the
        /// whole Proxy object, including its httpproxy wrapper.
        /// </summary>
        public void ProxyConfigUpdate()
        {
            if (string.IsNullOrEmpty(proxyConfigPath))
            {
                Logout.Write(logType.Debug, "Попытка обновить конфигурацию proxy, файл конфигурациии proxy не инициализирован!");
                return;
            }

            try
            {
                if (!File.Exists(proxyConfigPath)) // Конфига нет -> запишем текущие настройки
                {
                    Logout.Write(logType.Warn, "(ConfigManager) Файл конфигурации proxy не найден, будет создан новый.");
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(proxyConfigPath))); // создание папки
                    string fileData = JsonConvert.SerializeObject(Proxy, Formatting.Indented); // сериализация конфигурационных данных
                    File.WriteAllText(proxyConfigPath, fileData); // сохранение конфигурационных данных
                    return;
                }

                // Конфиг есть -> читаем его
                Logout.Write(logType.Debug, "Обновление данных конфигурации proxy... (Path: " + proxyConfigPath + ")");
                var fileText = File.ReadAllText(proxyConfigPath);

                proxyConfig = JsonConvert.DeserializeObject<JObject>(fileText) ?? new JObject();
                ProxyLastInit = DateTime.Now; // Время последнего обновления конфигурации
            }
            catch (Exception e)
            {
                Logout.Write(logType.Error, "Read proxy config file failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Sets the path only for non-empty input and then loads it at once. Calling it again with
        /// another path switches files and reloads.
        /// </summary>
        public void Initialize(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Logout.Write(logType.Warn, "(ConfigManager) Путь к файлу конфигурации не задан");
                return;
            }

            Logout.Write(logType.Debug, "Config file: " + path);
            configPath = path;
            ConfigUpdate();
        }

        public void InitializeProxyConfig(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Logout.Write(logType.Warn, "(ConfigManager) Путь к файлу конфигурации proxy не задан");
                return;
            }

            Logout.Write(logType.Debug, "Сonfig proxy file: " + path);
            proxyConfigPath = path;
            ProxyConfigUpdate();
        }

        /// <summary>
        /// Treats an absent key (the indexer returns null) and an explicit JSON null the same, so
        /// either one gets the default.
        /// </summary>
        private bool isNull(JToken obj)
        {
            return obj == null || obj.Type == JTokenType.Null;
        }
    }
}
