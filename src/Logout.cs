/*
 * Appends timestamped, typed lines to a UTF-8 log file, by default one file per process run under
 * AppPath.Logs, named from the start time. A single writer is shared by all calls and reopened
 * only when the target file changes, so alternating between two targets reopens the file on each
 * switch.
 */
using System;
using System.IO;

namespace GalviNia
{
    internal static class Logout
    {
        public static string LogFilePath { get; private set; }
        private static string logPath = AppPath.Logs,
                              logFileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".log";

        private static StreamWriter fileWriter;
        public static void Report(String log, String path, String fileName)
        {
            Directory.CreateDirectory(path);
            if (fileWriter == null || LogFilePath != Path.Combine(path, fileName))
            {
                fileWriter?.Dispose();
                fileWriter = new StreamWriter(Path.Combine(path, fileName), true, System.Text.Encoding.UTF8);
            }
            LogFilePath = Path.Combine(path, fileName);
            // AutoFlush pushes each line to the file before Report returns.
            fileWriter.AutoFlush = true;
            fileWriter.WriteLine(log);
        }
        public static void Write(logType type, Object message)
        {
            try
            {
                Report(String.Format("[{0}] [{1}] {2}", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss:fff"), type.ToString(), message), logPath, logFileName);
            }
            catch (Exception e)
            {
                // If this fallback Report also throws, that exception escapes to the caller.
                Report("[" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss:fff") + "] [LogoutError] " + e.ToString(), logPath, logFileName);
            }
        }
        public static void Write(logType type, Object message, String path, String fileName)
        {
            try
            {
                Report(String.Format("[{0}] [{1}] {2}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"), type.ToString(), message), path, fileName);
            }
            catch (Exception e)
            {
                Report("[" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "] [LogoutError] " + e.ToString(), path, fileName);
            }
        }
        /// <summary>
        /// Closes and drops the shared writer so the next Report opens a new one; it must follow at
        /// least one write, since it uses the writer directly.
        /// </summary>
        public static void Flush()
        {
            fileWriter.Flush();
            fileWriter.Dispose();
            fileWriter = null;
        }
    }
}
