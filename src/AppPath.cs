/*
 * Builds the fixed folder and file paths the rest of the program uses, all computed once when the
 * class is first touched. Everything except the program folder sits under one plugin folder inside
 * the roaming application-data directory, split into config, log, workspace and lib subfolders,
 * plus per-authority certificate folders. Static initializers run in text order, so paths derived
 * from AppData, Root or Configs must stay below the properties they read.
 */
using System;
using System.IO;
using System.Reflection;

namespace GalviNia
{
    public static class AppPath
    {
        public static String Programm { get; private set; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static String AppData { get; private set; } = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static String Documents { get; private set; } = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        //------------------------------------------------------------------
        public static String Root { get; private set; } = Path.Combine(AppData, "LorveVik", "plugin");
        public static String Configs { get; private set; } = Path.Combine(AppData, "LorveVik", "plugin", "config");
        public static String Logs { get; private set; } = Path.Combine(AppData, "LorveVik", "plugin", "log");
        public static String WorkSpace { get; private set; } = Path.Combine(AppData, "LorveVik", "plugin", "workspace");
        public static String Lib { get; private set; } = Path.Combine(Root, "lib");
        public static String AppConfig { get; private set; } = Path.Combine(Configs, "appconfig.json");
        public static String UserConfig { get; private set; } = Path.Combine(Configs, "userconfig.json");

        //------------------------------------------------------------------
        public static String Temp
        {
            get
            {
                // Recreates the folder on every read, so callers such as IOManager.GetTempFile
                // always get an existing directory even if it was removed meanwhile; the folder
                // name is a 17-digit timestamp fixed at type initialization, so one run keeps one
                // temp folder.
                Directory.CreateDirectory(tempPath);
                return tempPath;
            }
        }
        private static String tempPath = Path.Combine(WorkSpace, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

        //------------------------------------------------------------------
        private const String _caCertPostfix = "ca";
        private const String _crlCertPostfix = "crl";

        public static String userCertificatesDir { get; private set; } = Path.Combine(Root, "certificates", "USER");

        /// <summary>
        /// Example: pAcName X yields Root\certificates\X\ca; getCRLCertificatesDir builds the same
        /// shape ending in crl.
        /// </summary>
        public static String getCACertificatesDir(String pAcName)
        {
            return Path.Combine(Root, "certificates", pAcName, _caCertPostfix);
        }

        public static String getCRLCertificatesDir(String pCrlName)
        {
            return Path.Combine(Root, "certificates", pCrlName, _crlCertPostfix);
        }
    }
}
