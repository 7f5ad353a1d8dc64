/*
 * Loads a native library at run time and fills each public static delegate field of the class with
 * the export of the same name, so the field names double as export names. The delegate types fix
 * the Cdecl convention and the argument shape of each export. Initialize must succeed before any
 * field is called, since until then every field is null. The library handle is shared state:
 * Initialize unloads a library it loaded before, and FreeLibraryFile unloads it and clears
 * isInitialized.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GalviNia
{
    /// <summary>
    /// Loads the native crypto library file through NativeMethods and binds each of its functions
    /// that CryptoLibraryNative calls, by an export of the same name.
    /// </summary>
    public static class CryptoLibraryBridge
    {
        /// <summary>
        /// Used only when Initialize gets a null path; it is then joined to AppPath.Programm.
        /// </summary>
        private const string libFileName = "mespro.dll";
        /// <summary>
        /// Holds IntPtr.Zero while no library is loaded, which FreeLibraryFile checks before
        /// freeing.
        /// </summary>
        private static IntPtr libHandle = IntPtr.Zero;

        /// <summary>
        /// This becomes true only after every field was bound. A failed Initialize and
        /// FreeLibraryFile both leave it false.
        /// </summary>
        public static bool isInitialized { get; private set; } = false;

        /// <summary>
        /// These are callback types for the native side. A delegate passed through a Set...Callback
        /// function must stay referenced by its caller for as long as the library may call it,
        /// because the garbage collector does not see the native copy.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int PrivateKeyErrorCallbackContainer(int error, string file);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int KeyPasswordCallbackContainer(IntPtr buf, int maxPassLength, int w, IntPtr u);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int PSEPasswordCallbackContainer(IntPtr buf, int maxPassLength, int w, IntPtr u);

        /// <summary>
        /// Each type names an argument shape, not one function, and several exports share a type. A
        /// mismatch with an export's real arguments is not caught when binding, because binding
        /// only looks up the name.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int NoArgs();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int IntArg(int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int UIntArg(uint value);
        /// <summary>
        /// By default a bool argument crosses as a 4-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int BoolArg(bool value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int IntInt(int a, int b);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int Str(string a);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int StrInt(string a, int b);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int StrStr(string a, string b);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int Str3(string a, string b, string c);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int Str4(string a, string b, string c, string d);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int Str5(string a, string b, string c, string d, string e);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int StrIntStrUInt(string a, int b, string c, uint d);
        /// <summary>
        /// NewContext returns a raw native pointer, which the Context-taking delegates accept as
        /// their first argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr NewContext();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int Context(IntPtr ctx);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int ContextIntStrStr(IntPtr ctx, int a, string b, string c);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int ContextStrStr(IntPtr ctx, string a, string b);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int ContextStrStrInt(IntPtr ctx, string a, string b, int c);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int ContextStrStrIntStr(IntPtr ctx, string a, string b, int c, string d);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int SetPrivateKeyErrorCallback(PrivateKeyErrorCallbackContainer callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int SetKeysPasswordCallback(KeyPasswordCallbackContainer callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int SetPSEPasswordCallback(PSEPasswordCallbackContainer callback);

        /// <summary>
        /// Initialize binds every public static field by its own name. Renaming a field, or adding
        /// a public static field that is not an export, makes Initialize throw.
        /// </summary>
        public static NoArgs getMessageProLastError, pkcs7Final, clearCAs, clearCRLs, clearPrivateKeys, clearCertificates,
            resetDistinguishedName, resetExtensions, setSubjectSignTool;
        public static IntArg setInputCodePage;
        public static UIntArg setCertificateRequestFlags;
        public static BoolArg insertCertificateToSign, insertSigningTimeToSign;
        public static IntInt setKeyUsage;
        public static Str clearBuffer, addCA, addCAs, addCRL, addCRLs, addCertificate, setOrganization, setOrganizationalUnit,
            setCommonName, setTitle, setCountry, setStateOrProvince, setLocality, setEmailAddress, setNewKeysAlgorithm;
        public static StrInt pkcs7Init, addExtendedKeyUsage;
        public static StrStr setDistinguishedNameAttribute, deleteFileSign, decryptOneFile;
        public static Str3 certAndPSEPrivateKeyMatch;
        public static Str4 addPSEPrivateKeyEx;
        public static Str5 newKeysGenerationEx;
        public static StrIntStrUInt pseGeneration;
        public static NewContext getSignCTX, getCipherCTX;
        public static Context freeSignCTX, freeCipherCTX;
        public static ContextIntStrStr addSigner, addRecipient;
        public static ContextStrStr encryptOneFile;
        public static ContextStrStrInt signFileEx, checkFileSign;
        public static ContextStrStrIntStr checkFileSignEx;
        public static SetPrivateKeyErrorCallback setPrivateKeyErrorCallbackFun;
        public static SetKeysPasswordCallback setKeysPasswordCallbackFun;
        public static SetPSEPasswordCallback setPSEPasswordCallbackFun;

        /// <summary>
        /// Loads the library file (null: mespro.dll in the program's folder) and binds its functions.
        /// </summary>
        public static void Initialize(string path)
        {
            // Calling Initialize again first unloads the old library, so a second call with
            // another path replaces it.
            if (isInitialized)
            {
                FreeLibraryFile();
            }
            path = path ?? Path.Combine(AppPath.Programm, libFileName);
            Logout.Write(logType.Debug, "(Bridge) Load library: " + path);

            // A zero handle means the load failed. The exception then carries error code 0, and
            // isInitialized keeps the value it was given above.
            libHandle = NativeMethods.LoadLibrary(path);
            if (libHandle == IntPtr.Zero)
            {
                throw new CryptoLibraryNativeException("Не удалось загрузить библиотеку: " + path);
            }

            // GetFields finds the public static fields only. The private constants and the
            // isInitialized property are not fields of that kind, so they are not looked up.
            foreach (FieldInfo field in typeof(CryptoLibraryBridge).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                IntPtr function = NativeMethods.GetProcAddress(libHandle, field.Name);
                if (function == IntPtr.Zero)
                {
                    // The library is freed before the throw, but the fields bound before this one
                    // keep delegates that point into it.
                    FreeLibraryFile();
                    throw new CryptoLibraryNativeException("В библиотеке нет функции " + field.Name);
                }
                // GetDelegateForFunctionPointer wraps the address in the field's own delegate
                // type, so the field's declared signature decides how arguments are marshalled.
                field.SetValue(null, Marshal.GetDelegateForFunctionPointer(function, field.FieldType));
            }
            isInitialized = true;
        }

        public static void FreeLibraryFile()
        {
            if (libHandle != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(libHandle);
                libHandle = IntPtr.Zero;
            }
            // This is cleared even when no library was loaded, so calling the method twice is
            // harmless.
            isInitialized = false;
        }
    }
}
