/*
 * Declares enums for network message header fields and data kinds. It also declares kernel32
 * P/Invoke entry points to load a native library, look up an exported function and free the
 * library.
 */
using System;
using System.Runtime.InteropServices;

namespace GalviNia
{

	public enum NetworkHeaders
	{
		GUID = 0, DATATYPE = 1, FILENAME = 2,PROCESSEDCHECKSUM = 3,SOURCECHECKSUM = 4
	}

	public enum NetworkDataType
	{
		SIGN = 0, DATA = 1
	}

	internal static class NativeMethods
	{
		[DllImport("kernel32.dll")]
		public static extern IntPtr LoadLibrary(string dllToLoad);

		[DllImport("kernel32.dll")]
		public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

		[DllImport("kernel32.dll")]
		public static extern bool FreeLibrary(IntPtr hModule);
	}
}
