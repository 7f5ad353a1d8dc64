/*
 * Keeps the user's proxy settings from a JSON file and reads it again at most every five minutes.
 * Update reads the file and compares it with a normalized view in which every proxy field has a
 * default. When they differ, it rewrites the file, so missing fields are filled in and a missing
 * file is created. Proxy calls Update and then returns a fresh normalized httpproxy object.
 * Without a path, nothing is read or written, and Proxy yields only the defaults.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace GalviNia
{
    public class UserConfig
    {
        /// <summary>
        /// Rebuilt from userConfig on every read: only the httpproxy section with these six keys
        /// survives, and missing or null keys get defaults. Example:
        /// {"httpproxy":{"host":"h","x":1}} gives host "h", port 3128, empty login and password and
        /// both usesystem flags true; "x" and every other top-level key are dropped.
        /// </summary>
        private JObject userConfigData
        {
            get 
            {
                JToken proxy = isNull(userConfig["httpproxy"]) ? new JObject() : userConfig["httpproxy"];
                return new JObject
                {
                    ["httpproxy"] = new JObject
                    {
                        ["host"]                    = isNull(proxy["host"])                     ? "" : proxy["host"],
                        ["port"]                    = isNull(proxy["port"])                     ? 3128 : proxy["port"],
                        ["login"]                   = isNull(proxy["login"])                    ? "" : proxy["login"],
                        ["password"]                = isNull(proxy["password"])                 ? "" : proxy["password"],
                        ["usesystem"]               = isNull(proxy["usesystem"])                ? true : proxy["usesystem"],
                        ["usesystemcredentials"]    = isNull(proxy["usesystemcredentials"])     ? true : proxy["usesystemcredentials"],
                    }
                };
            }
        }

        public JObject Proxy
        {
            get 
            {
                Update();
                // Returns a new JObject each time, so changes made by callers are neither kept nor
                // saved.
                return (JObject)userConfigData["httpproxy"];
            }
        }

        private JObject userConfig = new JObject();
        private string userConfigPath = "";
        /// <summary>
        /// Starts far in the past so the first Update is not throttled.
        /// </summary>
        public DateTime UserConfigLastInit { get; private set; } = new DateTime(2020, 1, 1, 0, 0, 0);

        public UserConfig(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                Logout.Write(logType.Warn, "(ConfigManager) Путь к файлу пользовательской конфигурации не задан");
                return;
            } 
            userConfigPath = path;
            Update();
        }

        public void Update(bool force = false)
        {
            // Unless forced, a call within five minutes of the last successful update returns at
            // once. If loaded at 10:00, a call at 10:04 is skipped and one at 10:06 reloads.
            if (!force && UserConfigLastInit.Add(new TimeSpan(0, 5, 0)) >= DateTime.Now)
            {
                Logout.Write(logType.Debug, "Skip user config update.");
                return;
            }

            if (String.IsNullOrEmpty(userConfigPath))
            {
                Logout.Write(logType.Warn, "Не возможно обновить конфигурацию. Файл конфигурациии proxy не инициализирован!");
                return;
            }

            try
            {
                if (File.Exists(userConfigPath))
                {
                    Logout.Write(logType.Debug, "Обновление данных конфигурации proxy... (Path: " + userConfigPath + ")");
                    var data = File.ReadAllText(userConfigPath, Encoding.GetEncoding("windows-1251"));
                    // The text "null" deserializes to null, which is replaced by an empty object.
                    // Invalid JSON throws and is logged below, and the previous data is kept.
                    userConfig = JsonConvert.DeserializeObject<JObject>(data) ?? new JObject();
                }
                else 
                {
                    // userConfig keeps its previous content, at first empty, so the comparison
                    // below writes a file of defaults.
                    Logout.Write(logType.Warn, "(ConfigManager) Файл конфигурации не найден, будет создан новый.");
                }

                // Any difference from the normalized view, extra keys included, rewrites the file
                // in normalized form.
                if (!JToken.DeepEquals(userConfig, userConfigData))
                    SaveConfig(userConfigPath, userConfigData);

                // Set only on success, so after a failure the next call tries again without
                // waiting.
                UserConfigLastInit = DateTime.Now;
            }
            catch (System.Exception e)
            {
                Logout.Write(logType.Error, "Read user config file failed: " + e.ToString());
            }
        }

        private void SaveConfig(string configPath, JObject data)
        {
            // GetFullPath makes a bare file name such as "user.json" resolve to the current
            // directory instead of an empty directory name, which CreateDirectory would reject.
            string configPathDir = Path.GetDirectoryName(Path.GetFullPath(configPath));
            string configStr = JsonConvert.SerializeObject(data, Formatting.Indented);
            // Creates the parent folder when it is missing, so the first save also works where no
            // folder exists yet.
            Directory.CreateDirectory(configPathDir);
            File.WriteAllText(configPath, configStr, Encoding.GetEncoding("windows-1251"));
        }
        private bool isNull(JToken obj)
        {
            return obj == null || obj.Type == JTokenType.Null;
        }
    }
}
