/*
 * Chooses and prepares the manager behind ICryptographyManager. It is either the Signalcom
 * manager, backed by a native library unpacked from a downloaded archive, or the CryptoPro manager
 * for an installed CSP. Create checks the request: Signalcom needs a resource URL, and otherwise
 * exactly one installed CSP must match. Set picks a manager without checks, and Csp is a shared
 * CryptoPro instance. The Signalcom and CryptoPro getters replace the manager on the same instance
 * and return it, so the factories chain through them. Initialize does the one-time setup and
 * returns the manager, so it must run before the manager is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalviNia
{
    internal class CryptographyProvider
    {
        private const string libFileName = "mespro.dll";

        public string ResourceUrl { get; set; } = "";
        public int Type { get; private set; } = -1;
        public string Name { get; private set; } = "";
        public ICryptographyManager IProvider { get; private set; } = null;

        public bool useReloadResource = false;
        private bool isInit = false;

        private CryptographyProvider(bool isResourcesReload, string resourceUrl)
        {
            this.useReloadResource = isResourcesReload;
            this.ResourceUrl = resourceUrl;
        }

        /// <summary>
        /// Each read creates a new manager, replacing any earlier one, and returns this same
        /// instance for chaining.
        /// </summary>
        public CryptographyProvider Signalcom
        {
            get { Logout.Write(logType.Debug, "(Provider) Set Signalcom"); this.IProvider = new SignalcomCryptographyManager(); return this; }
        }
        public CryptographyProvider CryptoPro
        {
            get { Logout.Write(logType.Debug, "(Provider) Set CryptoPro"); this.IProvider = new CryptoProCryptographyManager(); return this; }
        }

        /// <summary>
        /// The shared CSP provider, for commands that name no provider.
        /// </summary>
        public static CryptographyProvider Csp { get; } = new CryptographyProvider(false, "").CryptoPro;

        /// <summary>
        /// A provider of the given type and name whose resource URL and reload flag are set by the
        /// caller before Initialize.
        /// </summary>
        public static CryptographyProvider Set(int type, string name)
        {
            CryptographyProvider provider = new CryptographyProvider(false, "");
            // Unlike Create, this makes no CSP lookup and no resource URL check.
            provider = IsSignalcom(type, name) ? provider.Signalcom : provider.CryptoPro;
            provider.Type = type;
            provider.Name = name;
            return provider;
        }

        private static bool IsSignalcom(int type, string name)
        {
            // Type 999 selects Signalcom whatever the name. With type -1 the name must be exactly
            // "signalcom" (case-sensitive). Every other pair selects CryptoPro.
            return type == 999 || (type == -1 && name == "signalcom");
        }

        public static CryptographyProvider Create(int type, string name, bool pIsReload, string resourceUrl)
        {
            Logout.Write(logType.Info, "(Provider) -> Create...");
            Logout.Write(logType.Debug, $"(Provider) type: {type}, name: {name}");
            CryptographyProvider cryptographyProvider = new CryptographyProvider(pIsReload, resourceUrl);

            if (IsSignalcom(type, name))
            {
                if (string.IsNullOrEmpty(resourceUrl))
                    throw new CryptographyServiceException("Неприемлемый URL ресурсов.", null);

                cryptographyProvider = cryptographyProvider.Signalcom;
            }
            else
            {
                // Type -1 and an empty name act as wildcards, and the pair must match exactly one
                // installed CSP. Example: type -1 with name "" matches every CSP, so with two CSPs
                // installed the ambiguity exception is thrown.
                List<CERTENROLLLib.CCspInformation> cspList = CspCryptography.GetCspList(null);
                int matchCount = 0;
                foreach (CERTENROLLLib.CCspInformation cspInfo in cspList)
                {
                    if (type != -1 && (int)cspInfo.Type != type)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(name) && name != cspInfo.Name)
                    {
                        continue;
                    }

                    matchCount++;
                }
                if (matchCount <= 0)
                {
                    throw new CryptographyServiceException("Указанный криптопровайдер не найден.", null);
                }
                if (matchCount > 1)
                {
                    throw new CryptographyServiceException("Не явно указан криптопровайдер.", null);
                }
                cryptographyProvider = cryptographyProvider.CryptoPro;
            }
            // Type and name are stored as given, wildcards included, and Initialize passes them on
            // to the manager.
            cryptographyProvider.Type = type;
            cryptographyProvider.Name = name;
            Logout.Write(logType.Info, "(Provider) <- Create complete");
            return cryptographyProvider;
        }

        public ICryptographyManager Initialize()
        {
            // Setup runs once per instance. isInit is set only after it succeeds, so after a
            // thrown exception the next call tries again.
            if (!isInit)
            {
                Logout.Write(logType.Info, "(Provider) -> Initialize...");
                if (this.IProvider == null)
                {
                    throw new CryptographyException("Криптопровайдер не был определен.", null);
                }

                // CryptoPro takes no library file, so null is passed as the path.
                if (this.IProvider is CryptoProCryptographyManager)
                {
                    this.IProvider.Initialize(this.Type, this.Name, null);
                }

                if (this.IProvider is SignalcomCryptographyManager)
                {
                    // Example: a ResourceUrl ending in "res.zip" gives resourceFileName "res.zip",
                    // directory name "res" and the library path AppPath.Lib\res\mespro.dll.
                    var resourceFileName = Path.GetFileName(this.ResourceUrl);
                    var resourceDirName = Path.GetFileNameWithoutExtension(resourceFileName);
                    string libDir = Path.Combine(AppPath.Lib, resourceDirName);
                    string libPath = Path.Combine(libDir, libFileName);
                    // A download happens when the library file is absent or reload is requested.
                    // Otherwise the existing file is used as it is.
                    if (!File.Exists(libPath) || this.useReloadResource)
                    {
                        //Протухшие ресурсы скачиваем каждый раз
                        try
                        {
                            string path = libDir;
                            // If the library in a candidate directory is held by another process,
                            // the next candidate is tried: first libDir, then other_instances\00,
                            // 01 and so on, for up to 100 passes. libPath is updated on each pass,
                            // so after the break it points into the chosen directory, and that
                            // path is what the manager is initialised with.
                            for (int i = 0; i < 100; i++)
                            {
                                libPath = Path.Combine(path, libFileName);
                                bool fileIsBusy = File.Exists(libPath) && IOManager.FileIsBusy(libPath);
                                if (fileIsBusy)
                                {
                                    path = Path.Combine(libDir, "other_instances", i.ToString("00"));
                                    Logout.Write(logType.Debug, "(Provider) Lib file is busy. Change new directory: " + path);
                                }
                                else
                                {
                                    Directory.CreateDirectory(path);
                                    break;
                                }
                            }

                            // The archive is saved into the same chosen directory it is unpacked
                            // into.
                            string archivePath = Path.Combine(path, resourceFileName);

                            NetworkManager.DownloadData(new Uri(this.ResourceUrl), archivePath, true);

                            var archiveInfo = new FileInfo(archivePath);
                            using (MD5 md5Hash = MD5.Create())
                            {
                                // The archive password is the lowercase hex MD5 of the archive's
                                // byte length written as decimal text. For example, a 12345-byte
                                // file hashes the UTF-8 string "12345", giving 32 hex characters
                                // once the dashes are removed.
                                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(archiveInfo.Length.ToString()));
                                string archivePassword = BitConverter.ToString(data).Replace("-", string.Empty).ToLower();
                                ZipManager.Decompress(archivePath, path, archivePassword, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while choosing the directory, downloading or unpacking
                            // is wrapped, with the cause kept as the inner exception.
                            throw new CryptographyException("Не удалось подготовить библиотеку 'mespro.dll' для её инициалазации.", ex);
                        }
                    }
                    else
                    {
                        Logout.Write(logType.Debug, $"(Provider) Resources are already loaded (reload : {this.useReloadResource}): {resourceFileName}");
                    }
                    Logout.Write(logType.Debug, "(Provider) Set library file: " + libPath);
                    this.IProvider.Initialize(this.Type, this.Name, libPath);
                }
                isInit = true;
                Logout.Write(logType.Info, "(Provider) <- Initialize complete");
            }
            return this.IProvider;
        }
    }
}
