/*
 * Builds and owns the notification-area icon and its context menu from the Tray section of the
 * application config. Open adds one entry per configured link, with a submenu for each enabled
 * browser, then fixed entries for the settings files, the log folder, an about box, hiding the
 * icon and closing the application. Browser items are collected in per-browser lists so the menu's
 * Opened handler can check again, on every opening, which browsers are installed and enable only
 * those. StartProcess launches every external program and reports failures. Close disposes the
 * icon that Open created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace GalviNia
{
    /// <summary>
    /// Tray icon with link, settings, log and about menus. IsOpened is true only once Open has
    /// created the icon.
    /// </summary>
    public class TrayMenu
    {
        /// <summary>
        /// Stays null until Open gets past the "show" check; IsOpened is derived from it.
        /// </summary>
        NotifyIcon Tray { get; set; } = null;
        public bool IsOpened
        {
            get { return Tray != null; }
        }

        public void Open()
        {
            try
            {
                // Any exception in Open, such as a missing "show" or "link_browsers" key, is
                // caught at the end and only logged.
                JObject trayConfig = Root.AppCfg.Tray;

                bool showTray = (bool)trayConfig["show"];
                if (!showTray)
                {
                    Logout.Write(logType.Debug, "Tray hidden by config");
                    return;
                }

                Logout.Write(logType.Debug, "(Tray) Loading...");

                Tray = new NotifyIcon();
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.AutoClose = true;

                // Получаем URL'ы из конфига
                JObject links       = (JObject)trayConfig["links"];
                bool linkChromeVal  = (bool)trayConfig["link_browsers"]["chrome"];
                bool linkFireVal    = (bool)trayConfig["link_browsers"]["firefox"];
                bool linkIEVal      = (bool)trayConfig["link_browsers"]["iexplorer"];

                // These lists let the Opened handler enable or disable all items for one browser
                // at once.
                List<ToolStripItem> chromeButtonList = new List<ToolStripItem>();
                List<ToolStripItem> firefoxButtonList = new List<ToolStripItem>();
                List<ToolStripItem> ieButtonList = new List<ToolStripItem>();

                foreach (KeyValuePair<string, JToken> link in links)
                {
                    string linkName = link.Key;
                    
                    // Only non-empty string values produce an entry: {"Portal":"<url>"} gives an
                    // item labelled Portal, while a number or null value is skipped.
                    string url = link.Value.Type == JTokenType.String ? (string)link.Value : "";
                    if (String.IsNullOrEmpty(url)) 
                        continue;

                    ToolStripMenuItem linkButton = new ToolStripMenuItem();
                    linkButton.Text = linkName;
                    linkButton.Image = Properties.Resources.external_link16x16;

                    if (linkChromeVal) 
                    {
                        // url is declared inside the loop body, so each delegate captures its own
                        // link and not the last one.
                        ToolStripItem browserItem = linkButton.DropDownItems.Add("Chrome", Properties.Resources.chromex16x16, delegate (object sender, EventArgs e)
                        {
                            // A bare program name, not a path, is passed; Process.Start resolves
                            // it.
                            StartProcess("chrome", url);
                        });
                        chromeButtonList.Add(browserItem);
                    }

                    if (linkFireVal)
                    {
                        ToolStripItem browserItem = linkButton.DropDownItems.Add("Firefox", Properties.Resources.firefox16x16, delegate (object sender, EventArgs e)
                        {
                            StartProcess("firefox", url);
                        });
                        firefoxButtonList.Add(browserItem);
                    }

                    if (linkIEVal)
                    {
                        ToolStripItem browserItem = linkButton.DropDownItems.Add("Internet Explorer", Properties.Resources.iexplorer16x16, delegate (object sender, EventArgs e)
                        {
                            StartProcess("iexplore", url);
                        });
                        ieButtonList.Add(browserItem);
                    }

                    menu.Items.Add(linkButton);
                }

                // Counts every config entry, skipped ones included, so the separator appears even
                // when no link item was added.
                if (links.Count > 0) 
                    menu.Items.Add(new ToolStripSeparator());

                // Настройки
                ToolStripMenuItem settingsButton = new ToolStripMenuItem();
                settingsButton.Text = "Настройки";
                settingsButton.Image = Properties.Resources.gear16x16;
                settingsButton.DropDownItems.Add
                (
                    "Основные", Properties.Resources.tools16x16,
                    delegate (object sender, EventArgs e)
                    {
                        // Opens the config file in Notepad for manual editing.
                        StartProcess("notepad.exe", AppPath.AppConfig);
                    }
                );
                settingsButton.DropDownItems.Add
                (
                    "Пользовательские", Properties.Resources.user16x16,
                    delegate (object sender, EventArgs e)
                    {
                        StartProcess("notepad.exe", AppPath.UserConfig);
                    }
                );
                menu.Items.Add(settingsButton);

                // Журнал работы
                menu.Items.Add("Журнал работы", Properties.Resources.folder16x16,
                    delegate (object sender, EventArgs e)
                    {
                        StartProcess("explorer", AppPath.Logs);
                    }
                );
                menu.Items.Add(new ToolStripSeparator());

                // О программе
                menu.Items.Add("О программе", Properties.Resources.info16x16,
                    delegate (object sender, EventArgs e)
                    {
                        string text =
                            "Плагин электронной подписи (Datacrypt Plugin)"             + Environment.NewLine +
                            "Версия: "              + Root.PluginVersion + Environment.NewLine +
                            "Разработчик: ООО \"Пример\""                               + Environment.NewLine +
                            "Сайт разработчика: www.vendor.example";
                        MessageBox.Show(text, "О программе", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                );
                menu.Items.Add(new ToolStripSeparator());

                // Скрыть иконку
                menu.Items.Add("Скрыть значок", null,
                    delegate (object sender, EventArgs e)
                    {
                        // Only hides the icon; Tray is kept, so IsOpened still reports true.
                        Tray.Visible = false; 
                    }
                );
                // Закрыть пложение
                menu.Items.Add("Закрыть", null,
                    delegate (object sender, EventArgs e)
                    {
                        Root.CloseApp();
                    }
                );

                // Отлавливаем открытие меню
                menu.Opened += (sender, e) => 
                {
                    try
                    {
                        foreach (ToolStripItem button in chromeButtonList)
                        {
                            button.Enabled = false;
                        }
                        foreach (ToolStripItem button in firefoxButtonList)
                        {
                            button.Enabled = false;
                        }
                        foreach (ToolStripItem button in ieButtonList)
                        {
                            button.Enabled = false;
                        }

                        bool hasChrome = false;
                        bool hasFirefox = false;
                        bool hasIE = false;

                        // Each key holds the shell open command registered for that executable
                        // under HKEY_CLASSES_ROOT. A missing key gives null, which using accepts
                        // and the ?. calls below skip.
                        using (
                            RegistryKey chromeKey = Registry.ClassesRoot.OpenSubKey("Applications\\chrome.exe\\shell\\open\\command"),
                            firefoxKey = Registry.ClassesRoot.OpenSubKey("Applications\\firefox.exe\\shell\\open\\command"),
                            ieKey = Registry.ClassesRoot.OpenSubKey("Applications\\iexplore.exe\\shell\\open\\command")
                        )
                        {
                            // GetValue("") reads the key's default value, which is the command
                            // line.
                            object chromeProcessPath = chromeKey?.GetValue("");
                            object firefoxProcessPath = firefoxKey?.GetValue("");
                            object ieProcessPath = ieKey?.GetValue("");

                            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                            // Derives the 64-bit folder from the 32-bit one: "C:\Program Files
                            // (x86)" becomes "C:\Program Files".
                            string programFiles = programFilesX86.Replace("Program Files (x86)", "Program Files");

                            // Internet Explorer counts as present as soon as a command is
                            // registered; its file is not checked.
                            if (ieProcessPath != null)
                                hasIE = true;

                            if (chromeProcessPath != null)
                            {
                                // Takes the first quoted path: for "\"C:\\Apps\\chrome.exe\" --
                                // \"%1\"" group 1 is C:\Apps\chrome.exe, which must exist on disk.
                                // With no quotes the match fails, Value is "", and the check is
                                // skipped.
                                string filePath = Regex.Match(chromeProcessPath.ToString(), "\"([^\"<>?]*)\"").Groups[1]?.Value;
                                if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
                                    hasChrome = true;
                            }

                            // Fallback: the default Chrome location under either Program Files
                            // folder. It runs only when the list has items, so there are no disk
                            // checks when Chrome is off in the config or no link exists.
                            if (chromeButtonList.Count > 0)
                            {
                                string x86Path = System.IO.Path.Combine(programFilesX86, "Google\\Chrome\\Application\\chrome.exe");
                                string x64Path = System.IO.Path.Combine(programFiles, "Google\\Chrome\\Application\\chrome.exe");

                                if (File.Exists(x64Path) || File.Exists(x86Path))
                                    hasChrome = true;
                            }

                            if (firefoxProcessPath != null)
                            {
                                // Takes a drive-letter path up to the next quote or one of < > ?.
                                // For "\"C:\\App\\firefox.exe\" -url \"%1\"" it yields
                                // C:\App\firefox.exe. An unquoted command with arguments keeps
                                // them in the match, so File.Exists fails and only the fallback
                                // below can enable Firefox.
                                string filePath = Regex.Match(firefoxProcessPath.ToString(), ".:[^\"<>?]*").Value;
                                if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
                                    hasFirefox = true;
                            }

                            if (firefoxButtonList.Count > 0)
                            {
                                string x86Path = System.IO.Path.Combine(programFilesX86, "Mozilla Firefox\\firefox.exe");
                                string x64Path = System.IO.Path.Combine(programFiles, "Mozilla Firefox\\firefox.exe");

                                if (File.Exists(x64Path) || File.Exists(x86Path))
                                    hasFirefox = true;
                            }

                            // Items stay disabled from the start of the handler unless detection
                            // set the flag.
                            if (hasChrome)
                            {
                                foreach (ToolStripItem button in chromeButtonList)
                                {
                                    button.Enabled = true;
                                }
                            }

                            if (hasFirefox)
                            {
                                foreach (ToolStripItem button in firefoxButtonList)
                                {
                                    button.Enabled = true;
                                }
                            }

                            if (hasIE)
                            {
                                foreach (ToolStripItem button in ieButtonList)
                                {
                                    button.Enabled = true;
                                }
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        // Detection errors are only logged; items disabled before the error stay
                        // disabled for this opening.
                        Logout.Write(logType.Error, "(Tray) " + error.ToString());
                    }
                };

                Tray.Visible = true;
                Tray.Icon = Properties.Resources.dcp;
                Tray.Text = Environment.NewLine + "Плагин электронной подписи (Datacrypt Plugin v" + Root.PluginVersion + ")";
                // The menu is attached last, after all items and the Opened handler are in place.
                Tray.ContextMenuStrip = menu;

                Logout.Write(logType.Debug, "(Tray) Tray was opened");
            }
            catch (Exception error)
            {
                Logout.Write(logType.Error, "(Tray) " + error.ToString());
            }
        }

        public void Close()
        {
            // Throws NullReferenceException if Open never created the icon. Check IsOpened first.
            Tray.Dispose();
            Tray = null;
            Logout.Write(logType.Debug, "(Tray) Tray was closed");
        }


        /// <summary>
        /// Used by every menu action. Failures never reach the menu: they are logged and shown in a
        /// message box.
        /// </summary>
        private void StartProcess(string fileName, string args="")
        {
            try 
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(fileName, args);
                // Disposing releases only the Process handle; the started program keeps running.
                using (Process process = Process.Start(startInfo))
                {
                    // Process.Start returns null when no new process is started, for example when
                    // the shell hands the request to a running instance; that case is reported
                    // like a failure.
                    if (process == null)
                        throw new Exception("Процесс не запущен.");
                }
            }
            catch (Exception e)
            {
                Logout.Write(logType.Error, "(Tray) Не удалось запустить процесс - " + fileName + ". " + e.ToString());
                MessageBox.Show("Не удалось запустить процесс - " + fileName, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
