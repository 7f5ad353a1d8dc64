using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace GalviNia
{

    /// <summary>
    /// Wraps WinForms dialogs around an owner form that is created here but never shown. Dialog
    /// instances are reused, so any setting not overwritten by a later call keeps its earlier
    /// value.
    /// </summary>
    public class DialogManager
    {

        private Form dialogParent;                      // Внешняя форма
        private SaveFileDialog saveFileDialog = new SaveFileDialog();               // Диалог сохранения файла
        private OpenFileDialog openFileDialog = new OpenFileDialog();               // Диалог открытия файла
        private FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();// Диалог выбора папки

        public DialogManager(bool topmost = false)
        {
            // The owner form makes dialogs center on screen and, with topmost, stay above other
            // windows.
            dialogParent = new Form
            {
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = topmost,
                Icon = Properties.Resources.DCP
            };
        }
         
        public X509Certificate2Collection SelectCertificate(string title = "", string message = "")
        {
            X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            x509Store.Open(OpenFlags.ReadOnly);
            // Unlike the other dialogs, this one runs on the calling thread. Single selection
            // means the collection holds at most one certificate.
            X509Certificate2Collection findCollection = X509Certificate2UI.SelectFromCollection(x509Store.Certificates, string.IsNullOrEmpty(title) ? "Хранилище сертификатов" : title, string.IsNullOrEmpty(message) ? "Выберите сертификат для дальнейшего выполнения опирации" : message, X509SelectionFlag.SingleSelection, dialogParent.Handle);
            x509Store.Close();
            return findCollection;
        }


        /// <summary>
        /// Открывает диалоговое окно выбора папок
        /// </summary>
        /// <param name="title">Заголовок окна с описанием</param>
        /// <param name="startDir">Стартовая папка</param>
        /// <returns>Путь к выбранной папке</returns>
        public string OpenFolder(string title, string startDir)
        {

            // With a null title, the description from the previous call stays.
            if (title != null)
            {
                folderBrowserDialog.Description = title;
            }

            folderBrowserDialog.SelectedPath = startDir;
            folderBrowserDialog.ShowNewFolderButton = true;

            string result = null;

            // result stays null unless the user confirms with OK.
            Root.ExecuteOnMainThread(delegate ()
            {
                DialogResult dr = folderBrowserDialog.ShowDialog(dialogParent);
                if (dr == DialogResult.OK)
                {
                    result = folderBrowserDialog.SelectedPath;
                }
            });

            return result;
        }

        /// <summary>
        /// Открывает диалоговое окно выбора файла для открытия
        /// </summary>
        /// <param name="title">Заголовок окна с описанием</param>
        /// <param name="startDir">Стартовая папка</param>
        /// <param name="filename">имя файла (опционально)</param>
        /// <param name="filter">фильтр в формате "*.doc, *.docx|*.txt;*.rtf|Any file|*.*"</param>
        /// <returns>Путь к выбранному файлу</returns>
        public string OpenFile(string title, string startDir, string filename, string filter)
        {
            // The keys must match those read by OpenDialogSetParams. A missing key throws
            // KeyNotFoundException, which is not caught there.
            var param = new Dictionary<string, object>
            {
                { "title", title },
                { "filter", filter },
                { "multiselect", false },
                { "startdir", startDir },
                { "filename", filename }
            };

            OpenDialogSetParams(param);

            string result = null;

            Root.ExecuteOnMainThread(delegate ()
            {
                DialogResult dr = openFileDialog.ShowDialog(dialogParent);

                if (dr == DialogResult.OK)
                {
                    result = openFileDialog.FileName;
                }
            });
            return result;
        }

        /// <summary>
        /// Открывает диалоговое окно выбора файлов для открытия
        /// </summary>
        /// <param name="title">Заголовок окна с описанием</param>
        /// <param name="startDir">Стартовая папка</param>
        /// <param name="filenames">имя файлов (опционально)</param>
        /// <param name="filter">фильтр в формате "*.doc, *.docx|*.txt;*.rtf|Any file|*.*"</param>
        /// <returns>Путь к выбранным файлам</returns>
        public string[] OpenFiles(string title, string startDir, string filenames, string filter)
        {
            var param = new Dictionary<string, object>
            {
                { "title", title },
                { "filter", filter },
                { "multiselect", true },
                { "startdir", startDir },
                { "filename", filenames }
            };

            OpenDialogSetParams(param);

            string[] result = null;

            Root.ExecuteOnMainThread(delegate ()
            {
                DialogResult dr = openFileDialog.ShowDialog(dialogParent);

                if (dr == DialogResult.OK)
                {
                    // With multiselect on, FileNames holds every selected path.
                    result = openFileDialog.FileNames;
                }
            });

            return result;
        }

        private void OpenDialogSetParams(Dictionary<string, object> param)
        {
            Logout.Write(logType.Debug, "--> Установка параметров открытия файлов");

            // Only ArgumentException is caught, for example from a malformed filter string. It is
            // logged, the settings after the failing line are skipped, and the dialog is still
            // shown.
            try
            {
                foreach (var key in param.Keys)
                {
                    Logout.Write(logType.Debug, string.Format("\"{0}\" = \"{1}\"", key, param[key]));
                }

                if (param["title"] != null)
                {
                    openFileDialog.Title = param["title"].ToString();
                }
                // A null start folder falls back to the user's Documents folder.
                openFileDialog.InitialDirectory = (string)param["startdir"] ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                openFileDialog.FileName = (string)(param["filename"] ?? "");
                // Unboxing requires a real bool value, as OpenFile and OpenFiles supply.
                openFileDialog.Multiselect = (bool)param["multiselect"];
                // A null filter falls back to a single "All files" entry.
                openFileDialog.Filter = (string)(param["filter"] ?? "All files | *.*");
                openFileDialog.DereferenceLinks = true;       // Определять назначение ссылок (при OpenFile)
                openFileDialog.AddExtension = true;           // Добавления расширения имени файла, если пользователь его опустил
                openFileDialog.CheckFileExists = true;        // Автопроверка существования файла (при OpenFile)
                openFileDialog.CheckPathExists = true;        // Автопроверка существования пути (при OpenFile)
                openFileDialog.ValidateNames = true;          // Автопроверка на недопустимые символы
            }
            catch (System.ArgumentException e)
            {
                Logout.Write(logType.Error, e.ToString());
            }

            Logout.Write(logType.Debug, "<-- Установка параметров открытия файлов");
        }

        /// <summary>
        /// Открывает диалоговое окно сохранения нового файла
        /// </summary>
        /// <param name="title">Заголовок окна с описанием</param>
        /// <param name="startDir">Стартовая папка</param>
        /// <param name="filename">имя файла (опционально)</param>
        /// <param name="filter">фильтр в формате "*.doc, *.docx|*.txt;*.rtf|Any file|*.*"</param>
        /// <returns>Путь к сохранённому файлу</returns>
        public string SaveFile(string title, string startDir, string filename, string filter)
        {
            // No "multiselect" key here, because SaveDialogSetParams does not read it.
            var param = new Dictionary<string, object>
            {
                { "title", title },
                { "filter", filter },
                { "startdir", startDir },
                { "filename", filename }
            };

            SaveDialogSetParams(param);

            string result = null;

            Root.ExecuteOnMainThread(delegate ()
            {
                DialogResult dr = saveFileDialog.ShowDialog(dialogParent);
                if (dr == DialogResult.OK)
                {
                    result = saveFileDialog.FileName;
                }
            });

            return result;
        }

        private void SaveDialogSetParams(Dictionary<string, object> param)
        {
            Logout.Write(logType.Debug, "--> Установка параметров сохранения файлов");

            try
            {
                foreach (var key in param.Keys)
                {
                    Logout.Write(logType.Debug, string.Format("\"{0}\" = \"{1}\"", key, param[key]));
                }

                if (param["title"] != null)
                {
                    saveFileDialog.Title = param["title"].ToString();
                }
                saveFileDialog.InitialDirectory = (string)param["startdir"] ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                saveFileDialog.FileName = (string)(param["filename"] ?? "");
                saveFileDialog.Filter = (string)(param["filter"] ?? "All files | *.*");
                saveFileDialog.DereferenceLinks = true;           // Определять назначение ссылок
                saveFileDialog.AddExtension = true;               // Добавления расширения имени файла, если пользователь его опустил
                // The file may not exist yet, since the dialog picks a new file name.
                saveFileDialog.CheckFileExists = false;           // Без проверки существования файла
                saveFileDialog.CheckPathExists = true;            // Автопроверка существования пути
                // With no overwrite prompt, an existing file's path is returned without
                // confirmation.
                saveFileDialog.OverwritePrompt = false;           // Без запроса на перезапись
                saveFileDialog.SupportMultiDottedExtensions = true; // поддержка расширений типа "file.001.002"
                saveFileDialog.ValidateNames = true;              // Автопроверка на недопустимые символы
            }
            catch (System.ArgumentException e)
            {
                Logout.Write(logType.Error, e.ToString());
            }

            Logout.Write(logType.Debug, "<-- Установка параметров сохранения файлов");
        }
    }
}
