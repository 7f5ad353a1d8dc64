/// Файл: CryptoLibraryNative.cs
/// API к MessagePro (генерация ключей, подпись, шифрование)

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
namespace GalviNia
{
    /// <summary>
    /// API к MessagePro (генерация ключей, подпись, шифрование)
    /// </summary>
    public static class CryptoLibraryNative
    {
        /// <summary>
        /// BY_FILE
        /// </summary>
        private const int BY_FILE = 0;
        /// <summary>
        /// BY_SUBJECT
        /// </summary>
        private const int BY_SUBJECT = 1;
        /// <summary>
        /// BY_SERIAL
        /// </summary>
        private const int BY_SERIAL = 2;
        /// <summary>
        /// BY_COMPONENTS
        /// </summary>
        private const int BY_COMPONENTS = 3;
        /// <summary>
        /// BY_BUFFER
        /// </summary>
        private const int BY_BUFFER = 4;
        /// <summary>
        /// X509_NAME_HEX
        /// </summary>
        private const int X509_NAME_HEX = 0;
        /// <summary>
        /// X509_NAME_ANSI
        /// </summary>
        private const int X509_NAME_ANSI = 1;
        /// <summary>
        /// X509_NAME_KOI8
        /// </summary>
        private const int X509_NAME_KOI8 = 2;
        /// <summary>
        /// X509_NAME_OEM
        /// </summary>
        private const int X509_NAME_OEM = 3;
        /// <summary>
        /// X509_NAME_UNICODE
        /// </summary>
        private const int X509_NAME_UNICODE = 4;
        /// <summary>
        /// X509_NAME_UTF8
        /// </summary>
        private const int X509_NAME_UTF8 = 5;
        /// <summary>
        /// OID for INN
        /// </summary>
        private const string INN_OID = "1.2.643.3.131.1.1";
        /// <summary>
        /// ОИД РНС ФСС
        /// </summary>
        private const string RNS_FSS_OID = "1.2.643.3.141.1.1";
        /// <summary>
        /// ОИД КП ФСС
        /// </summary>
        private const string KP_FSS_OID = "1.2.643.3.141.1.2";
        /// <summary>
        /// OID for OGRN
        /// </summary>
        private const string OGRN_OID = "1.2.643.100.1";
        /// <summary>
        /// OID for OGRNIP
        /// </summary>
        private const string OGRNIP_OID = "1.2.643.100.5";
        /// <summary>
        /// OID for SNILS
        /// </summary>
        private const string SNILS_OID = "1.2.643.100.3";
        /// <summary>
        /// OID for Surname
        /// </summary>
        private const string SURNAME_OID = "2.5.4.4";
        /// <summary>
        /// ОИД Имя
        /// </summary>
        private const string GIVENNAME_OID = "2.5.4.42";
        /// <summary>
        /// ОИД для адреса пользователя
        /// </summary>
        private const string STREET_ADDRESS_OID = "2.5.4.9";
        /// <summary>
        /// CERT_REQ_ENCODE_TYPE_DER - Encode certificate request using DER format. If this flag is not set, then PKCS #10 is used.
        /// </summary>
        private const uint CERT_REQ_ENCODE_TYPE_DER = 0x00000001;
        /// <summary>
        /// CERT_REQ_DONT_PRINT_TEXT - If this flag is set, the function does not produce a text representation of the request.
        /// </summary>
        private const uint CERT_REQ_DONT_PRINT_TEXT = 0x00000002;
        /// <summary>
        /// CERT_REQ_UTF8_NAME - If this flag is not set, then the request is coded in CP1251.
        /// </summary>
        private const uint CERT_REQ_UTF8_NAME = 0x00000004;
        /// <summary>
        /// CERT_REQ_USER_RDN_ORDER - If this flag is set, the function uses the user-defined order of identification fields. 
        /// Otherwise, the canonical order is used: email, CN, O, OU, L, S, C, STREET, DC, UID, T.
        /// </summary>
        private const uint CERT_REQ_USER_RDN_ORDER = 0x00000008;
        /// <summary>
        /// CERT_REQ_CMC_FORMAT - Сgenerates request compliant with CMC standard. This flag is available when the OIDPKCS10_V3 version v3 CAdES-1 profile is used.
        /// </summary>
        private const uint CERT_REQ_CMC_FORMAT = 0x00000010;
        /// <summary>
        /// CERT_REQ_CMC_ADD_CERTIFICATE - The resulting request will contain a closing certificate. This flag is used only with the CERT_REQ_CMC_FORMAT flag.
        /// </summary>
        private const uint CERT_REQ_CMC_ADD_CERTIFICATE = 0x00000020;
        /// <summary>
        /// CERT_REQ_USE_HARDWARE_DIGEST - Forces the use of a long hash, for example, from 256 to 512. This flag is used only with the CERT_REQ_CMC_FORMAT flag.
        /// </summary>
        private const uint CERT_REQ_USE_HARDWARE_DIGEST = 0x00000040;
        /// <summary>
        /// CERT_REQ_ANSI_NAME - if this flag is not set, then the request is coded in UTF8.
        /// </summary>
        private const uint CERT_REQ_ANSI_NAME = 0x00000080;
        /// <summary>
        /// Название алгоритма выработки ключей
        /// </summary>
        private const string MP_KEY_ALG_NAME_GOST_2012_256 = "GOST3410-2012-256-A-ParamSet";
        /// <summary>
        /// Название алгоритма выработки ключей
        /// </summary>
        private const string MP_KEY_ALG_NAME_GOST_2012_256_B = "GOST3410-2012-256-B-ParamSet";
        /// <summary>
        /// Название алгоритма выработки ключей
        /// </summary>
        private const string MP_KEY_ALG_NAME_GOST_2012_256_C = "GOST3410-2012-256-C-ParamSet";
        /// <summary>
        /// Название алгоритма выработки ключей
        /// </summary>
        private const string MP_KEY_ALG_NAME_GOST_2012_256_EX_A = "GOST3410-2012-256-XchA-ParamSet";
        /// <summary>
        /// Название алгоритма выработки ключей
        /// </summary>
        private const string MP_KEY_ALG_NAME_GOST_2012_256_EX_B = "GOST3410-2012-256-XchB-ParamSet";

        /// <summary>
        /// Возвращает последний код ошибки
        /// </summary>
        public static int LastErrorCode
        {
            get
            {
                CheckInitialized();
                // Reads the code of the library's most recent failure, so read it right after the
                // failing call before another call replaces it.
                return CryptoLibraryBridge.getMessageProLastError();
            }
        }

		/// <summary>
		/// Callback с кодом ошибки при доступе к закрытому ключу.
		/// </summary>
		/// <remarks>
		/// Функция PrivateKeyErrorCallback будет вызвана библиотекой с помощью функции
		/// MP_SetPrivateKeyErrorCallbackFun При возвращении 0 функцией PrivateKeyErrorCallback
		/// вызывающей библиотеке, функция, которая привела к данной ошибке переходит в состояние
		/// ожидания корректной загрузки файла с ключами (отображается диалоговое окно для выбора ключевого
		/// файла. Если пользователь отменяет выбор файла, то вызывающей библиотеке возвращается ошибка
		/// MP_USER_ACTION_ABORT. При возвращении значения, отличного от 1, для данной ошибки, все существующие
		/// ожидания вызванные ошибками доступа к закрытым ключам отменяются, и вызывающей программе возвращается
		/// ошибка MP_FILE_ACCESS_ERROR. Возвращение значения 1 запрещает запрос корректного файла для доступа
		/// к закрытому ключу.
		/// </remarks>
		private static int PrivateKeyErrorCallback(int error, string file)
		{
			Logout.Write(logType.Warn, string.Format("[PrivateKeyErrorCallback] > File: {0} Error: {1}", file, error));
			// Returning 0 follows the rule in the remarks above for 0: the failing call waits for
			// a key file to be chosen and fails with MP_USER_ACTION_ABORT if the user cancels.
			return 0;
		}

		/// <summary>
		/// Запрос пароля от закрытого ключа
		/// </summary>
		private static int KeyPasswordCallback(IntPtr buf, int maxPassLength, int w, IntPtr u)
		{
            Logout.Write(logType.Debug, "> KeyPasswordCallback");
            // A null buffer gives 0, an empty password, while a missing stored password gives -1,
            // an error; callers of the native side can tell the two apart.
            if (buf == IntPtr.Zero)
            {
                Logout.Write(logType.Warn, "[KeyPasswordCallback] > password buffer is not set");
                return 0;
            }

			// The stored password is set only for the span of one native call by the public
			// methods and is cleared right after, so a request arriving at any other time ends
			// here.
			if (callbackKeyPassword == null)
			{
				Logout.Write(logType.Warn, "[KeyPasswordCallback] > key password is not set");
				return -1;
			}

			// The password is handed to the native side in code page 1251, not as UTF-16 or UTF-8,
			// so characters outside 1251 cannot be typed into it correctly.
			byte[] newbuf = convertUTF8To1251(callbackKeyPassword);
			// The copy below is guarded so that it never writes past the caller's buffer; a
			// password whose 1251 form is longer than maxPassLength is refused rather than cut
			// short.
			if (maxPassLength < newbuf.Length)
			{
				Logout.Write(logType.Error, string.Format("[KeyPasswordCallback] > Длина пароля ({0}) превышает максимум ({1})", newbuf.Length, maxPassLength));
				return -1;
			}
			// No terminating zero is written; the library learns the length only from the return
			// value.
			Marshal.Copy(newbuf, 0, buf, newbuf.Length);
            Logout.Write(logType.Debug, "< KeyPasswordCallback");
			// The byte count written is returned as the password length, for example 8 for an
			// eight-letter Latin password.
			return newbuf.Length;
		}

		/// <summary>
		/// Запрос пароля от защищённого носителя (PSE)
		/// </summary>
		private static int PSEPasswordCallback(IntPtr buf, int maxPassLength, int w, IntPtr u)
		{
			Logout.Write(logType.Debug, "> PSEPasswordCallback");
			if (buf == IntPtr.Zero)
			{
                Logout.Write(logType.Warn, "[PSEPasswordCallback] > password buffer is not set");
				return 0;
			}

			if (callbackPSEPassword == null)
			{
				Logout.Write(logType.Warn, "[PSEPasswordCallback] > PSE password is not set");
				return -1;
			}

			// Same rules as KeyPasswordCallback: the password goes out in 1251, is refused if too
			// long, and the byte count is returned.
			byte[] newbuf = convertUTF8To1251(callbackPSEPassword);
			if (maxPassLength < newbuf.Length)
			{
				Logout.Write(logType.Error, string.Format("[PSEPasswordCallback] > Длина пароля ({0}) превышает максимум ({1})", newbuf.Length, maxPassLength));
				return -1;
			}
			Marshal.Copy(newbuf, 0, buf, newbuf.Length);
			Logout.Write(logType.Debug, "< PSEPasswordCallback");
			return newbuf.Length;
		}

        /// <summary>
        /// Конвертирует строку из кодировки UTF8 в кодировку 1251
        /// </summary>
        /// <param name="text">Строка в кодировке UTF8</param>
        /// <returns>Перекодированная строка в кодировке 1251</returns>
        public static byte[] convertUTF8To1251(string text)
        {
			// Конвертнем в массив UTF8.
			byte[] bytes = Encoding.UTF8.GetBytes(text);

			// Конвертим в кодировку 1251, как она есть. Т.е получим массив дотнетовских байт в кодировке 1251. Каждое значение (байт) имеет дапазон 0-255.
			return Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1251), bytes);
        }

		/// <summary>
		/// Инициализация библиотеки
		/// </summary>
		/// <remarks>
		/// Данная функция создаёт указатель на библиотеку Crypto.dll. И загружает функции этой библиотеки.
		/// </remarks>
		public static void InitializeLibFile(string filePath)
		{
			Logout.Write(logType.Info, "--> InitializeLibFile");
			// This must run before any other method here, since all of them call CheckInitialized.
			CryptoLibraryBridge.Initialize(filePath);
			Logout.Write(logType.Info, "<-- InitializeLibFile");
        }

        public static void InitializateItFirst()
        {
			Logout.Write(logType.Info, "--> InitializeItFirst");
            // This is meant to follow InitializeLibFile; like every other method it fails if the
            // library file is not loaded.
            CheckInitialized();
            CryptoLibraryBridge.clearBuffer("F752AA41");
			Logout.Write(logType.Info, "<-- InitializeItFirst");
        }

		public static void Initializate(string psePath)
		{
			Logout.Write(logType.Info, "--> Initialize");
			CheckInitialized();

			// If the store at psePath cannot be opened, initialization is tried once more with no
			// store; only when both fail is error 17 raised.
			if (CryptoLibraryBridge.pkcs7Init(psePath, 0) != 0)
			{
				if (CryptoLibraryBridge.pkcs7Init(null, 0) != 0)
				{
					throw new CryptoLibraryNativeException("[17] Initializate PKCS FAILED", 17);
				}
			}

			// The callbacks are registered after pkcs7Init succeeds, so they are only in place
			// once the library context exists.
			CryptoLibraryBridge.setPrivateKeyErrorCallbackFun(PrivateKeyErrorCallbackContainer);
			CryptoLibraryBridge.setKeysPasswordCallbackFun(KeyPasswordCallbackContainer);
			CryptoLibraryBridge.setPSEPasswordCallbackFun(PSEPasswordCallbackContainer);

			// Any password left from an earlier session is dropped so that callbacks do not answer
			// with a stale value.
			callbackPSEPassword = null;
			callbackKeyPassword = null;

			Logout.Write(logType.Info, "<-- Initialize");
		}

		/// <summary>
		/// Освобождение всех объектов ранее выделенных вызовом MP_Initialize
		/// Освобождение ресурсов заранее загруженной библиотеки 
		/// </summary>
		public static void Finalizate()
		{
			Logout.Write(logType.Info, "--> Finalizate");
			CheckInitialized();
			// The library context is closed before the library file is unloaded; reversing the
			// order would call into code that is no longer loaded.
			CryptoLibraryBridge.pkcs7Final();
			// After this every method fails in CheckInitialized until InitializeLibFile is called
			// again.
			CryptoLibraryBridge.FreeLibraryFile();
			Logout.Write(logType.Info, "<-- Finalizate");
		}

		/// <summary>
		/// Генерация защищённого носителя (PSE)
		/// </summary>
		public static void GeneratePSE(string pathPSE, string psePassword)
		{
			Logout.Write(logType.Info, "--> GeneratePSE");
			CheckInitialized();

			Logout.Write(logType.Info, "path = " + pathPSE);
			uint flags = 0x00000001;
			// The store is created with the given password; any non-zero result is thrown with
			// that code.
			int ret = CryptoLibraryBridge.pseGeneration(pathPSE, 0, psePassword, flags);

			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Generate PSE FAILED", ret), ret);
			}
			Logout.Write(logType.Info, "<-- GeneratePSE");
		}

		/// <summary>
		/// Добавление сертификата УЦ
		/// </summary>
		public static void AddCA(string path)
		{
			Logout.Write(logType.Info, "--> AddCA");
			CheckInitialized();

			Logout.Write(logType.Debug, "Path: " + path);
			int ret = CryptoLibraryBridge.addCA(path);

			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Add CA FAILED", ret), ret);
			}
			Logout.Write(logType.Info, "<-- AddCA");
		}

		/// <summary>
		/// Добавление директории c сертификатами УЦ
		/// </summary>
		public static void AddCAs(string path)
		{
			Logout.Write(logType.Info, "--> AddCAs");
			CheckInitialized();

			Logout.Write(logType.Debug, "Path: " + path);
			int ret = CryptoLibraryBridge.addCAs(path);

			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Add CAs FAILED", ret), ret);
			}
			Logout.Write(logType.Info, "<-- AddCAs");
		}

		/// <summary>
		/// Очистка списка доверенных сертификатов УЦ
		/// </summary>
		public static void ClearCAs()
		{
			Logout.Write(logType.Info, "--> ClearCAs");
			CheckInitialized();
			CryptoLibraryBridge.clearCAs();
			Logout.Write(logType.Info, "<-- ClearCAs");
		}

		/// <summary>
		/// Добавление доверенного списка отозванных сертификатов (CRL)
		/// </summary>
		public static void AddCRL(string path)
		{
			Logout.Write(logType.Info, "--> AddCRL");
			CheckInitialized();

			Logout.Write(logType.Debug, "Path: " + path);
			int ret = CryptoLibraryBridge.addCRL(path);

			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Add CRL FAILED", ret), ret);
			}
			Logout.Write(logType.Info, "<-- AddCRL");
		}

		/// <summary>
		/// Добавление директории с списками отозванных сертификатов (CRL)
		/// </summary>
		public static void AddCRLs(string path)
		{
			Logout.Write(logType.Info, "--> AddCRLs");
			CheckInitialized();

			Logout.Write(logType.Debug, "Path: " + path);
			int ret = CryptoLibraryBridge.addCRLs(path);

			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Add CRLs FAILED", ret), ret);
			}
			Logout.Write(logType.Info, "<-- AddCRLs");
		}

		/// <summary>
		/// Очистка списка доверенных CRL
		/// </summary>
		public static void ClearCRLs()
		{
			Logout.Write(logType.Info, "--> ClearCRLs");
			CheckInitialized();
			CryptoLibraryBridge.clearCRLs();
			Logout.Write(logType.Info, "<-- ClearCRLs");
		}

		/// <summary>
		/// Добавление закрытого ключа из защищённого носителя (PSE)
		/// </summary>
		public static void AddPSEPrivateKey(string psePath, string psePassword, string keyPath, string keyPassword)
		{
			Logout.Write(logType.Info, "--> AddPSEPrivateKey");
			CheckInitialized();
			// Both passwords are stored only for the duration of the native call below, because
			// the library may ask for them through the callbacks rather than use the arguments.
			callbackKeyPassword = keyPassword;
			callbackPSEPassword = psePassword;

			Logout.Write(logType.Debug, "PsePath: " + psePath);
			Logout.Write(logType.Debug, "KeyPath: " + keyPath);
			int ret = CryptoLibraryBridge.addPSEPrivateKeyEx(psePath, psePassword, keyPath, keyPassword);

			// The passwords are cleared before the result is checked, so they are gone on failure
			// as well as on success.
			callbackKeyPassword = null;
			callbackPSEPassword = null;

			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Add PSE private key FAILED", ret), ret);
			}
			Logout.Write(logType.Info, "<-- AddPSEPrivateKey");
		}

		/// <summary>
		/// Очистка списка закрытых ключей
		/// </summary>
		public static void ClearPrivateKeys()
		{
			Logout.Write(logType.Info, "--> ClearPrivateKeys");
			CheckInitialized();
			CryptoLibraryBridge.clearPrivateKeys();
			// Clearing the keys also drops the stored passwords so that no later callback can
			// answer with them.
			callbackPSEPassword = null;
			callbackKeyPassword = null;
			Logout.Write(logType.Info, "<-- ClearPrivateKeys");
		}

        public static void NewKeysGeneration(CryptoLibraryDistinguishedInfo info, bool jPrintText, string keyOutFilePath, string keyPassword, string reqOutFilePath)
        {
        }

		/// <summary>
		/// Генерирует контейнер и ключи в нем для создания запроса на сертификат (используем только для сервисного УЦ для
		/// генерации запроса на сертификат).
		/// </summary>
		/// <param name="info">Объект заполненный данными владельца сертификата</param>
		/// <param name="psePath">Путь к защищённому хранилищу, где будут храниться контейнеры (если путь указан, то ключи будут храниться в нем)</param>
		/// <param name="psePassword">Пароль к защищённому хранилищу</param>
		/// <param name="keyPassword">Пароль для нового ключа</param>
		/// <param name="reqOutFilePath">Путь для сохранения запроса на сертификат (если путь не указан или = null, то он будет возвращен в строках)</param>
		/// <param name="isQualifiedCert">True - сертификат используется для создания квалифицированной подписи (добавляется расширение OID_SubjectSignTool)</param>
		public static void NewPSEKeysGeneration(CryptoLibraryDistinguishedInfo info, bool printText, string psePath, string psePassword, string keyOutFilePath, string keyPassword, string reqOutFilePath, bool isQualifiedCert)
		{
			Logout.Write(logType.Info, "--> NewPSEKeysGeneration");
			CheckInitialized();
			// The name and extension state in the library is shared between calls, so it is reset
			// first; otherwise fields from a previous request would leak into this one.
			CryptoLibraryBridge.resetDistinguishedName();
			CryptoLibraryBridge.setInputCodePage(1);
			// The name is always sent as UTF-8 in the order the fields are set below; printText
			// only decides whether a text form of the request is also produced.
			if (printText)
				CryptoLibraryBridge.setCertificateRequestFlags(CERT_REQ_UTF8_NAME | CERT_REQ_USER_RDN_ORDER);
			else
				CryptoLibraryBridge.setCertificateRequestFlags(CERT_REQ_UTF8_NAME | CERT_REQ_USER_RDN_ORDER | CERT_REQ_DONT_PRINT_TEXT);

			// Empty or null fields are skipped, so only filled-in attributes appear in the
			// request, in the order of these checks because CERT_REQ_USER_RDN_ORDER is set.
			if (!string.IsNullOrEmpty(info.Organization))
			{
				CryptoLibraryBridge.setOrganization(info.Organization);
			}

			if (!string.IsNullOrEmpty(info.OrganizationalUnit))
			{
				CryptoLibraryBridge.setOrganizationalUnit(info.OrganizationalUnit);
			}

			if (!string.IsNullOrEmpty(info.INN))
			{
				CryptoLibraryBridge.setDistinguishedNameAttribute(INN_OID, info.INN);
			}

			if (!string.IsNullOrEmpty(info.RNSFSS))
			{
				CryptoLibraryBridge.setDistinguishedNameAttribute(RNS_FSS_OID, info.RNSFSS);
			}

			if (!string.IsNullOrEmpty(info.KPFSS))
			{
				CryptoLibraryBridge.setDistinguishedNameAttribute(KP_FSS_OID, info.KPFSS);
			}

			if (!string.IsNullOrEmpty(info.OGRN))
			{
				CryptoLibraryBridge.setDistinguishedNameAttribute(OGRN_OID, info.OGRN);
			}

			if (!string.IsNullOrEmpty(info.OGRNIP))
			{
				CryptoLibraryBridge.setDistinguishedNameAttribute(OGRNIP_OID, info.OGRNIP);
			}

			if (!string.IsNullOrEmpty(info.SNILS))
			{
				CryptoLibraryBridge.setDistinguishedNameAttribute(SNILS_OID, info.SNILS);
			}

			if (!string.IsNullOrEmpty(info.Surname))
			{
				CryptoLibraryBridge.setDistinguishedNameAttribute(SURNAME_OID, info.Surname);
			}
		
			if (!string.IsNullOrEmpty(info.GivenName))
			{
				CryptoLibraryBridge.setDistinguishedNameAttribute(GIVENNAME_OID, info.GivenName);
			}
		
			if (!string.IsNullOrEmpty(info.CommonName))
			{
				CryptoLibraryBridge.setCommonName(info.CommonName);
			}

            if (!string.IsNullOrEmpty(info.Title))
            {
                CryptoLibraryBridge.setTitle(info.Title);
            }

			if (!string.IsNullOrEmpty(info.Country))
			{
				CryptoLibraryBridge.setCountry(info.Country);
			}

			if (!string.IsNullOrEmpty(info.StateOrProvince))
			{
				CryptoLibraryBridge.setStateOrProvince(info.StateOrProvince);
			}

			if (!string.IsNullOrEmpty(info.Locality))
			{
				CryptoLibraryBridge.setLocality(info.Locality);
			}

			if (!string.IsNullOrEmpty(info.EmailAddress))
			{
				CryptoLibraryBridge.setEmailAddress(info.EmailAddress);
			}

			if (!string.IsNullOrEmpty(info.Street))
			{
				CryptoLibraryBridge.setDistinguishedNameAttribute(STREET_ADDRESS_OID, info.Street);
			}

			// Passwords are stored only across newKeysGenerationEx, which may ask for them through
			// the callbacks, and are cleared right after it.
			callbackPSEPassword = psePassword;
			callbackKeyPassword = keyPassword;

			Logout.Write(logType.Debug, "PsePath: " + psePath);
            Logout.Write(logType.Debug, "KeyoutPath: " + keyOutFilePath);
            Logout.Write(logType.Debug, "ReqPath: " + reqOutFilePath);
            Logout.Write(logType.Debug, string.Format("PrintText: {0}", printText));
			// Extensions are reset before the key usages below are added, so each request carries
			// only this set.
			CryptoLibraryBridge.resetExtensions();

            CryptoLibraryBridge.setNewKeysAlgorithm(MP_KEY_ALG_NAME_GOST_2012_256_EX_A);
            Logout.Write(logType.Debug, "KEY ALG: GOST3410-2012-256-XchA-ParamSet");
			CryptoLibraryBridge.setKeyUsage(15, 1);
			// These extended key usages are the standard ones for e-mail protection and client
			// authentication.
			CryptoLibraryBridge.addExtendedKeyUsage("1.3.6.1.5.5.7.3.4", 0);
			CryptoLibraryBridge.addExtendedKeyUsage("1.3.6.1.5.5.7.3.2", 0);

			// For a qualified certificate the signing-tool extension is added on top of the usages
			// set above.
			if (isQualifiedCert)
			{
				CryptoLibraryBridge.setSubjectSignTool();
            }

			int ret = CryptoLibraryBridge.newKeysGenerationEx(psePath, psePassword, keyOutFilePath, keyPassword, reqOutFilePath);

			// The passwords are cleared before the result is checked so that a failed call leaves
			// none behind.
			callbackPSEPassword = null;
			callbackKeyPassword = null;


			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Generate keys pair FAILED", ret), ret);
			}
			Logout.Write(logType.Info, "<-- NewPSEKeysGeneration");
		}

		/// <summary>
		/// Верификация соответствия сертификата и закрытого ключа
		/// </summary>
		public static bool CheckCertAndPrivateKeyMatch(string certPath, string psePath, string psePassword, string keyPassword, string keyPath)
		{
			Logout.Write(logType.Info, "--> CheckCertAndPrivateKeyMatch");
			CheckInitialized();
			Logout.Write(logType.Debug, "CERT path: " + certPath);
			Logout.Write(logType.Debug, "PSE path: " + psePath);
			Logout.Write(logType.Debug, "KEY path: " + keyPath);

			callbackPSEPassword = psePassword;
			callbackKeyPassword = keyPassword;
			// This call returns 0 for a mismatch, unlike most bridge calls here, where 0 means
			// success.
			int ret = CryptoLibraryBridge.certAndPSEPrivateKeyMatch(certPath, psePath, keyPath);
			callbackPSEPassword = null;
			callbackKeyPassword = null;

			if (ret == 0)
			{
				// The code logged is read from the library's last error, because ret only says
				// match or no match.
				Logout.Write(logType.Warn, string.Format("[{0}] CheckCertAndPrivateKeyMatch FAILED!", LastErrorCode));
				return false;
			}
			Logout.Write(logType.Info, "<-- CheckCertAndPrivateKeyMatch");
			return true;
		}

		/// <summary>
		/// Добавление сертификата открытого ключа.
		/// </summary>
		public static void AddCertificate(string certPath)
		{
			Logout.Write(logType.Info, "--> AddCertificate");
			CheckInitialized();

			int ret = CryptoLibraryBridge.addCertificate(certPath);

			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Add certificate FAILED", ret), ret);
			}
			Logout.Write(logType.Info, "<-- AddCertificate");
		}

		/// <summary>
		/// Очистка списка доверенных сертификатов открытого ключа
		/// </summary>
		public static void ClearCertificates()
		{
			Logout.Write(logType.Info, "--> ClearCertificates");
			CheckInitialized();
			CryptoLibraryBridge.clearCertificates();
			Logout.Write(logType.Info, "<-- ClearCertificates");
		}

		/// <summary>
		/// Подпись файла на подпись.
		/// </summary>
		public static void Sign(string pathFile, string pathSignFile, string[] pathsOfCerts, bool certInSign, bool timeStampInSign)
		{
			Logout.Write(logType.Info, "--> Sign");
			CheckInitialized();
			IntPtr sign_ctx = IntPtr.Zero;

			// The context is freed on every path after this point that reaches the native sign
			// calls, including a failed addSigner.
			if ((sign_ctx = CryptoLibraryBridge.getSignCTX()) == IntPtr.Zero)
			{
				throw new CryptoLibraryNativeException("Can't allocate sign context");
			}

			if (pathsOfCerts.Length == 0)
			{
				CryptoLibraryBridge.freeSignCTX(sign_ctx);
				throw new CryptoLibraryNativeException("No certificates to create sign");
			}

            // These two settings are made on the library, not on sign_ctx, so they apply to
            // whatever signing runs next.
            CryptoLibraryBridge.insertCertificateToSign(certInSign);
            CryptoLibraryBridge.insertSigningTimeToSign(timeStampInSign);
			Logout.Write(logType.Debug, "Data file: " + pathFile);

			int ret;
			// Every certificate is added as a signer; the first one that fails frees the context
			// and stops the whole signing.
			foreach (string certPath in pathsOfCerts)
			{
                Logout.Write(logType.Debug, "Signer cert: " + certPath);
                if ((ret = CryptoLibraryBridge.addSigner(sign_ctx, BY_FILE, certPath, null)) != 0)
				{
					CryptoLibraryBridge.freeSignCTX(sign_ctx);
					throw new CryptoLibraryNativeException(string.Format("[{0}] Add signer FAILED", ret), ret);
				}
			}

			// When input and output are the same path the last argument is 0, otherwise 1; the
			// library is told whether the signature goes into the same file.
			if (pathFile == pathSignFile)
			{
				ret = CryptoLibraryBridge.signFileEx(sign_ctx, pathFile, pathSignFile, 0);
			}
			else
			{
				ret = CryptoLibraryBridge.signFileEx(sign_ctx, pathFile, pathSignFile, 1);
			}
			// The context is freed before ret is checked so it is released on failure too.
			CryptoLibraryBridge.freeSignCTX(sign_ctx);

			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Sign FAILED", ret), ret);
			}
			Logout.Write(logType.Info, "<-- Sign");
		}

		/// <summary>
		/// Верификация подписи файла.
		/// </summary>
		public static bool CheckSign(string pathFile, string pathSignFile, string[] pathsOfCerts)
		{
			Logout.Write(logType.Info, "--> CheckSign");
			CheckInitialized();
			IntPtr sign_ctx = IntPtr.Zero;

			if ((sign_ctx = CryptoLibraryBridge.getSignCTX()) == IntPtr.Zero)
			{
				throw new CryptoLibraryNativeException("Can't allocate checksign context");
			}
			if (pathsOfCerts.Length == 0)
			{
				CryptoLibraryBridge.freeSignCTX(sign_ctx);
				throw new CryptoLibraryNativeException("No certificates for verify sign");
			}

			Logout.Write(logType.Debug, "Data file: " + pathFile);
			Logout.Write(logType.Debug, "Sign file: " + pathSignFile);

			int ret;
			for (int i = 0; i < pathsOfCerts.Length; i++)
			{
                Logout.Write(logType.Debug, "signer_cert = " + pathsOfCerts[i]);
				if ((ret = CryptoLibraryBridge.addSigner(sign_ctx, BY_FILE, pathsOfCerts[i], null)) != 0)
				{
					CryptoLibraryBridge.freeSignCTX(sign_ctx);
					throw new CryptoLibraryNativeException(string.Format("[{0}] Add signer FAILED", ret), ret);
				}
			}

			// A separate signature file is checked with checkFileSignEx; when both paths match,
			// checkFileSign is used on the single signed file.
			if (pathFile != pathSignFile)
			{
				ret = CryptoLibraryBridge.checkFileSignEx(sign_ctx, pathSignFile, null, 0, pathFile);
			}
			else
			{
				ret = CryptoLibraryBridge.checkFileSign(sign_ctx, pathSignFile, pathFile, 0);
			}
			CryptoLibraryBridge.freeSignCTX(sign_ctx);

			// A failed check is only logged, not thrown, so callers get false for both a bad
			// signature and a library error.
			if (ret != 0)
			{

				Logout.Write(logType.Warn, string.Format("[{0}] CheckSign FAILED", ret));
			}
            Logout.Write(logType.Info, "<-- CheckSign");
			return ret == 0;
		}

		/// <summary>
		/// Удаление подписи файла. Открепление подписи.
		/// </summary>
		public static void RemoveSign(string pathFile)
		{
			Logout.Write(logType.Info, "--> RemoveSign");
			CheckInitialized();
			Logout.Write(logType.Debug, string.Format("File to remove sign (exist: {0}) = {1}", File.Exists(pathFile), pathFile));
			// The same path is passed as source and target, so the signature is removed in place
			// and the original file is overwritten.
			int ret = CryptoLibraryBridge.deleteFileSign(pathFile, pathFile);
			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Remove sign from file FAILED", ret), ret);
			}
			Logout.Write(logType.Debug, string.Format("Unsigned file (exist: {0}) = {1}", File.Exists(pathFile), pathFile));

			Logout.Write(logType.Debug, "<-- RemoveSign");
		}

		public static void Encrypt(string pathInputFile, string pathOutputFile, List<string> pathOfCerts)
		{
			Logout.Write(logType.Info, "--> Encrypt");
			CheckInitialized();
			IntPtr cipher_ctx = IntPtr.Zero;
			int ret = 0;

			if ((cipher_ctx = CryptoLibraryBridge.getCipherCTX()) == IntPtr.Zero)
			{
				throw new CryptoLibraryNativeException("Can't allocate cipher context");
			}

			// An empty list adds no recipients; the call is still made and the library decides the
			// outcome.
			foreach (string certPath in pathOfCerts)
			{
				Logout.Write(logType.Debug, "Cert path: " + certPath);
				if ((ret = CryptoLibraryBridge.addRecipient(cipher_ctx, BY_FILE, certPath, null)) != 0)
				{
					CryptoLibraryBridge.freeCipherCTX(cipher_ctx);
					throw new CryptoLibraryNativeException(string.Format("[{0}] Add recipient FAILED", ret), ret);
				}
			}

			Logout.Write(logType.Debug, string.Format("File to encrypt (exist: {0}) = {1}", File.Exists(pathInputFile), pathInputFile));
			ret = CryptoLibraryBridge.encryptOneFile(cipher_ctx, pathInputFile, pathOutputFile);
			// The context is freed before ret is checked so it is released on failure too.
			CryptoLibraryBridge.freeCipherCTX(cipher_ctx);

			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Encryption FAILED", ret), ret);
			}

			Logout.Write(logType.Debug, string.Format("Encrypted file (exist: {0}) = {1}", File.Exists(pathOutputFile), pathOutputFile));
			Logout.Write(logType.Info, "<-- Encrypt");
		}

		public static void Decrypt(string pathInputFile, string pathOutputFile)
		{
			Logout.Write(logType.Info, "--> Decrypt");
			CheckInitialized();

			Logout.Write(logType.Debug, string.Format("File for decrypt (exist: {0}) = {1}", File.Exists(pathInputFile), pathInputFile));
			// No recipient list is given; the library finds the key among the private keys added
			// earlier.
			int ret = CryptoLibraryBridge.decryptOneFile(pathInputFile, pathOutputFile);


			if (ret != 0)
			{
				throw new CryptoLibraryNativeException(string.Format("[{0}] Decryption FAILED", ret), ret);
			}
			Logout.Write(logType.Debug, string.Format("Decrypted file (exist: {0}) = {1}", File.Exists(pathOutputFile), pathOutputFile));
			Logout.Write(logType.Info, "<-- Decrypt");
		}

		private static void CheckInitialized()
		{
			// Every public entry point calls this first, so nothing reaches the bridge before
			// InitializeLibFile has loaded the library.
			if (!CryptoLibraryBridge.isInitialized)
			{
				throw new CryptoLibraryNativeException("Файл библиотеки не инициализирован!");
			}
		}

		/// <summary>
		/// Пароль для работы с закрытым ключём через callback.
		/// </summary>
		private static string callbackKeyPassword = null;

		/// <summary>
		/// Пароль для работы с ХС через callback.
		/// </summary>
		private static string callbackPSEPassword = null;

		/// <summary>
		/// Callback с кодом ошибки при доступе к закрытому ключу. PrivateKeyErrorCallbackContainer
		/// </summary>
		private static CryptoLibraryBridge.PrivateKeyErrorCallbackContainer PrivateKeyErrorCallbackContainer = new CryptoLibraryBridge.PrivateKeyErrorCallbackContainer(PrivateKeyErrorCallback);

		/// <summary>
		/// Запрос пароля от закрытого ключа
		/// </summary>
		private static CryptoLibraryBridge.KeyPasswordCallbackContainer KeyPasswordCallbackContainer = new CryptoLibraryBridge.KeyPasswordCallbackContainer(KeyPasswordCallback);

		/// <summary>
		/// Запрос пароля от PSE
		/// </summary>
		private static CryptoLibraryBridge.PSEPasswordCallbackContainer PSEPasswordCallbackContainer = new CryptoLibraryBridge.PSEPasswordCallbackContainer(PSEPasswordCallback);
	}
}
