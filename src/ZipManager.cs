/*
 * Wraps the Ionic zip and zlib libraries: extracts zip archives into one flat folder, builds zip
 * archives from files, compresses and decompresses single files with gzip, and computes a file's
 * CRC32, which NetworkManager compares with the server's checksum header. Decompress and the gzip
 * methods wrap failures in IOManagerException or OperateException. The zip compressors let
 * exceptions through unwrapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Crc;
using Ionic.Zip;
using Ionic.Zlib;
using System.Linq;

namespace GalviNia
{
    public static class ZipManager
    {
        /// <summary>
        /// Returns a map from each entry's bare name to its extracted path; folders inside the
        /// archive are dropped, so every entry lands directly in toDir.
        /// </summary>
        public static Dictionary<String, Object> Decompress(String zipFilePath, String toDir, String password = "", Boolean rename = false)
        {
            Logout.Write(logType.Info, "--> Decompress file (Zip)");
            Dictionary<String, Object> files = new Dictionary<String, Object>();
            // Entry names are read in code page 866.
            ReadOptions options = new ReadOptions { Encoding = Encoding.GetEncoding("cp866")};
            Logout.Write(logType.Debug, String.Format("File to decompress (exist: {0}) = {1}", File.Exists(zipFilePath), zipFilePath));
            try
            {
                using (ZipFile zip = ZipFile.Read(zipFilePath, options))
                {
                    List<ZipEntry> extractFiles = zip.Entries.ToList();
                    for (int i = 0; i < extractFiles.Count; i++)
                    {
                        string fileName = Path.GetFileName(extractFiles[i].FileName),
                            destFile = Path.Combine(toDir, fileName),
                            unpackName = extractFiles[i].FileName;
                        // With rename, entry i gets the name file{i}_0000 plus its extension,
                        // stepping the suffix while that name exists in toDir: entry 2 named
                        // report.txt becomes file2_0000.txt, or file2_0001.txt if that exists. The
                        // map key stays the original bare name.
                        if (rename)
                        {
                            String newName = String.Format("file{0}_0000", i) + Path.GetExtension(fileName);
                            for (Int32 state = 1; state < 9999 && File.Exists(Path.Combine(toDir, newName)); state++)
                            {
                                newName = String.Format("file{0}_{1}", i, state.ToString("0000")) + Path.GetExtension(fileName);
                            }
                            destFile = Path.Combine(toDir, newName);
                            Logout.Write(logType.Debug, "zip file rename: (" + fileName + ") => (" + newName + ")");
                            extractFiles[i].FileName = newName;
                        }
                        else
                        {
                            // Extracted and named under its bare name, so it lands at destFile.
                            extractFiles[i].FileName = fileName;
                        }
                        // Whatever sits at destFile is deleted first, and extraction overwrites
                        // silently, so existing files are replaced.
                        if (File.Exists(destFile))
                        {
                            Logout.Write(logType.Debug, "Delete exsist file: " + destFile);
                            File.Delete(destFile);
                        }
                        Logout.Write(logType.Debug, "Decompressing file: (" + unpackName + ") => (" + destFile + ")");
                        extractFiles[i].ExtractWithPassword(toDir, ExtractExistingFileAction.OverwriteSilently , password);
                        // Two entries with the same bare name make Add throw, which surfaces as
                        // IOManagerException after the first file is already extracted.
                        files.Add(fileName, destFile);
                    }
                }
            }
            catch (Exception e)
            {
                throw new IOManagerException("Не удалось разархивировать файл.", e);
            }
            Logout.Write(logType.Info, "<-- Decompress file (Zip)");
            return files;
        }
        /// <summary>
        /// Keys of files are the names inside the archive and values are source paths on disk.
        /// </summary>
        public static String CompressFiles(Dictionary<String, String> files, String zipPath, Int32 compLevel = 6)
        {
            Logout.Write(logType.Info, "--> Compress files (Zip)");
            // compLevel is clamped to 0..9 before the cast, so 12 becomes 9 and -1 becomes 0.
            if (compLevel < 0)
            {
                compLevel = 0;
            }
            if (compLevel > 9)
            {
                compLevel = 9;
            }
            using (ZipFile zip = new ZipFile(Encoding.UTF8))
            {
                zip.CompressionLevel = (CompressionLevel)compLevel;
                zip.ParallelDeflateThreshold = -1; //в одном потоке !!!
                foreach (String name in files.Keys)
                {
                    Logout.Write(logType.Debug, String.Format("File to compress (exist: {0}) = {1}", File.Exists(files[name]), files[name]));
                    // A missing source throws before Save, so no archive is written for that call.
                    if (!File.Exists(files[name]))
                    {
                        throw new Exception("Файл для сжатия не был найден = " + files[name]);
                    }
                    // Setting FileName replaces the stored path with the key, so a key like
                    // docs/a.txt creates a folder inside the archive.
                    zip.AddFile(files[name]).FileName = name;
                }
                zip.Save(zipPath);
                Logout.Write(logType.Debug, String.Format("Compressed files (exist: {0}) = {1}", File.Exists(zipPath), zipPath));
                Logout.Write(logType.Info, "<-- Compress files (Zip)");
                return zipPath;
            }
        }
        public static String CompressFile(String filePath, String zipPath, String newFileName)
        {
            return CompressFile(filePath, zipPath, newFileName, 6);
        }
        public static String CompressFile(String filePath, String zipPath, String newFileName = "", Int32 compLevel = 6)
        {
            Logout.Write(logType.Info, "--> Compress file (Zip)");
            if (compLevel < 0)
            {
                compLevel = 0;
            }
            if (compLevel > 9)
            {
                compLevel = 9;
            }
            Logout.Write(logType.Debug, String.Format("File to compress (exist: {0}) = {1}", File.Exists(filePath), filePath));
            using (ZipFile zip = new ZipFile(Encoding.UTF8))
            {
                zip.CompressionLevel = (CompressionLevel)compLevel;
                // An empty or null newFileName keeps the file's own name; in both branches an
                // empty directory argument stores the file at the archive root without its folder
                // path.
                if(newFileName != "" && newFileName != null)
                {
                    Logout.Write(logType.Debug, "Compress file set name in archive: " + newFileName);
                    zip.AddFile(filePath, "").FileName = newFileName;
                }
                else
                {
                    zip.AddFile(filePath, "");
                }
                zip.Save(zipPath);
                Logout.Write(logType.Debug, String.Format("Compressed files (exist: {0}) = {1}", File.Exists(zipPath), zipPath));
                Logout.Write(logType.Info, "<-- Compress file (Zip)");
                return zipPath;
            }
        }
        /// <summary>
        /// When fileName is given, gZipPath is treated as a folder: (a.txt, out, a.gz) writes
        /// out\a.gz. The output folder is created if missing and an existing output file is
        /// overwritten.
        /// </summary>
        public static String GZipCompress(String filePath, String gZipPath, String fileName = null)
        {
            try
            {
                Logout.Write(logType.Info, "--> Compress file (GZip)");
                if(!String.IsNullOrEmpty(fileName))
                {
                    gZipPath = Path.Combine(gZipPath, fileName);
                }
                Logout.Write(logType.Info, String.Format("File to compress (exsit: {0}) = ", File.Exists(filePath)) + filePath);
                using (FileStream inputFileStream = File.OpenRead(filePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(gZipPath)));
                    using (FileStream outputFileStream = File.Create(gZipPath))
                    {
                        using (GZipStream gZipStream = new GZipStream(outputFileStream, CompressionMode.Compress, CompressionLevel.Default))
                        {
                            // The using blocks dispose the gzip stream before the file stream,
                            // which finishes the compressed output before the file is closed.
                            inputFileStream.CopyTo(gZipStream);
                        }
                    }
                }
                Logout.Write(logType.Info, String.Format("Compressed file (exsit: {0}) = ", File.Exists(gZipPath)) + gZipPath);
                Logout.Write(logType.Info, "<-- Compress file (GZip)");
                return gZipPath;
            }
            catch (Exception e)
            {
                throw new OperateException("Не удалось сжать файл с помощью gzip алгоритма", e);
            }
        }
        public static String GZipDecompress(String gZipPath, String targetDir, String fileName = null)
        {
            try
            {
                Logout.Write(logType.Info, "--> Decompress file (GZip)");
                // Without fileName the output gets a new GUID name ending in .dat, so each call
                // writes a separate file; targetDir is created if missing.
                String tmpName = String.IsNullOrEmpty(fileName) ? Guid.NewGuid().ToString() + ".dat" : fileName,
                    targetPath = Path.Combine(targetDir, tmpName);

                Logout.Write(logType.Info, String.Format("File to decompress (exsit: {0}) = ", File.Exists(gZipPath)) + gZipPath);
                using (FileStream inputFileStream = File.OpenRead(gZipPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    using (FileStream outputFileStream = File.Create(targetPath))
                    {
                        using (GZipStream gZipStream = new GZipStream(inputFileStream, CompressionMode.Decompress))
                        {
                            gZipStream.CopyTo(outputFileStream);
                        }
                    }
                }
                Logout.Write(logType.Info, String.Format("Decompressed file (exsit: {0}) = ", File.Exists(targetPath)) + targetPath);
                Logout.Write(logType.Info, "<-- Decompress file (GZip)");
                return targetPath;
            }
            catch (Exception e)
            {
                throw new OperateException("Не удалось провести декомпрессию файл с помощью gzip алгоритма", e);
            }
        }
        public static UInt32 ComputeChecksum(String filePath)
        {
            // Reads the whole file through Ionic's CRC32 and returns the 32-bit value as unsigned,
            // the form compared against the CRC32 download header.
            CRC32 crc32 = new CRC32();
            UInt32 result;
            using (Stream fStream = File.OpenRead(filePath))
            {
                result = (UInt32)crc32.GetCrc32(fStream);
            }
            return result;
        }
    }
}
