/*
 * File and folder helpers used by the downloader, logger and zip code: checking whether a file is
 * in use or a folder is empty, picking collision-free names, moving, renaming, copying, deleting
 * and saving files, and producing fresh temp paths. The name pickers only compute a path and touch
 * nothing on disk. Moves and copies log at Debug level through Logout before acting. Temp paths
 * come from AppPath.Temp, whose getter creates the run's temp folder.
 */
using System;
using System.IO;

using Ionic.Crc;

namespace GalviNia
{
    public class IOManager
    {
        /// <summary>
        /// Opens the file for writing and closes it at once; any exception counts as busy, so a
        /// missing file or a denied path also reports true.
        /// </summary>
        public static Boolean FileIsBusy(String filePath)
        {
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Write))
                {
                    stream.Dispose();
                }
                return false;
            }
            catch
            {
                return true; //file is busy
            }
        }
        public static Boolean DirIsEmpty(String dirPath)
        {
            // A folder that does not exist counts as empty; otherwise both files and subfolders
            // must be absent.
            if (Directory.Exists(dirPath))
            {
                Int32 destFiles = Directory.GetFiles(dirPath).Length,
                    dirFiles = Directory.GetDirectories(dirPath).Length;
                return (destFiles == 0 && dirFiles == 0);
            }
            return true;
        }
        public static String MoveFile(String sourcePath, String targetPath)
        {
            targetPath = ChooseUniqueFileName(targetPath);
            Logout.Write(logType.Debug, "(Move file) " + sourcePath + " => " + targetPath);
            File.Move(sourcePath, targetPath);
            return targetPath;
        }
        /// <summary>
        /// Each candidate is built from the original base name, so a taken a.txt tries a(0000).txt,
        /// then a(0001).txt, and so on; after 10000 taken names the last candidate, a(9999).txt, is
        /// returned without a further check.
        /// </summary>
        public static String ChooseUniqueFileName(String targetPath)
        {
            String destDir = Path.GetDirectoryName(targetPath),
                destFileName = Path.GetFileNameWithoutExtension(targetPath),
                destFileExt = Path.GetExtension(targetPath);

            for(Int32 state = 0; state < 10000 && File.Exists(targetPath); state++)
            {
                targetPath = Path.Combine(destDir, destFileName + "("+state.ToString("0000")+")" + destFileExt);
            }
            return targetPath;
        }
        /// <summary>
        /// Same scheme for folders with an underscore suffix, e.g. logs becomes logs_0000, then
        /// logs_0001.
        /// </summary>
        public static String ChooseUniquePathName(String targetDir)
        {
            String fileDir = Path.GetDirectoryName(targetDir),
                dirName = Path.GetFileName(targetDir);

            for (Int32 state = 0; state < 10000 && Directory.Exists(targetDir); state++)
            {
                Logout.Write(logType.Debug, "Check state: " + state);
                targetDir = Path.Combine(fileDir, dirName + "_" + state.ToString("0000"));
            }
            return targetDir;
        }
        public static Boolean DeleteFile(String filePath)
        {
            // Reports false, without deleting, when the file is missing or while Root.Debug is
            // set.
            if (File.Exists(filePath) && !Root.Debug)
            {
                File.Delete(filePath);
                return true;
            }
            return false;

        }
        /// <summary>
        /// Keeps the source extension and replaces any file already at the new name; a missing
        /// source is returned unchanged.
        /// </summary>
        public static String RenameFile(String sourceFile, String newFileName)
        {
            if (File.Exists(sourceFile))
            {
                String dir = Path.GetDirectoryName(sourceFile),
                       ext = Path.GetExtension(sourceFile),
                       newFile = Path.Combine(dir, newFileName + ext);
                if (sourceFile != newFile)
                {
                    if (File.Exists(newFile))
                    {
                        File.Delete(newFile);
                    }
                    File.Move(sourceFile, newFile);
                }
                return newFile;
            }
            return sourceFile;
        }
        public static String RenameFile(String sourceFile, String newFileName, String newFileExtension)
        {
            if (File.Exists(sourceFile))
            {
                String dir = Path.GetDirectoryName(sourceFile),
                       newFile = Path.Combine(dir, newFileName);
                       // Path.ChangeExtension accepts the extension with or without a dot, so
                       // (C:\d\a.tmp, b, zip) gives C:\d\b.zip.
                       newFile = Path.ChangeExtension(newFile, newFileExtension);
                if(sourceFile != newFile)
                {
                    if (File.Exists(newFile))
                    {
                        File.Delete(newFile);
                    }
                    File.Move(sourceFile, newFile);
                }
                return newFile;
            }
            return sourceFile;
        }
        /// <summary>
        /// Creates or truncates path and copies the stream from its current position; the source
        /// stream is left open for the caller.
        /// </summary>
        public static void SaveFile(String path, Stream fileStream)
        {
            using (FileStream fs = File.Create(path))
            {
                fileStream.CopyTo(fs);
            }
        }
        /// <summary>
        /// Throws IllegalArgumentException for a missing source or an existing target rather than
        /// overwriting.
        /// </summary>
        public static String CopyTo(String sourcePath, String targetPath)
        {
            if (!File.Exists(sourcePath))
            {
                throw new IllegalArgumentException("Файла-источника не найдено.");
            }
            if (File.Exists(targetPath))
            {
                throw new IllegalArgumentException("Файл-назначение уже существует.");
            }
            Logout.Write(logType.Debug, "(Copy file) " + sourcePath + " => " + targetPath);
            File.Copy(sourcePath, targetPath);
            return targetPath;
        }
        public static String GetTempFile(String postfix)
        {
            // GetRandomFileName returns an 8.3 name such as abcdefgh.ijk; dropping the dot gives
            // abcdefghijk before the postfix is appended. The loop retries until the path is free,
            // but no file is created.
            String path = Path.Combine(AppPath.Temp, (Path.GetRandomFileName().Replace(".", "") + postfix));
            while (File.Exists(path))
            {
                path = Path.Combine(AppPath.Temp, (Path.GetRandomFileName().Replace(".", "") + postfix));
            }
            return path;
        }
        /// <summary>
        /// Same as GetTempFile with the postfix .temp.
        /// </summary>
        public static String GetTempFilePath()
        {
            String path = Path.Combine(AppPath.Temp, (Path.GetRandomFileName().Replace(".", "") + ".temp"));
            while (File.Exists(path))
            {
                path = Path.Combine(AppPath.Temp, (Path.GetRandomFileName().Replace(".", "") + ".temp"));
            }
            return path;
        }
    }
}
