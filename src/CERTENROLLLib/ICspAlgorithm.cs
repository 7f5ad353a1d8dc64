/*
 * Declares embedded COM interop types for a certificate-enrollment algorithm object: a flags enum
 * and an interface whose calls go to the native COM object through its GUID and dispatch IDs. The
 * TypeIdentifier attributes let each embedded copy be treated as the type library's own type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.AlgorithmFlags")]
    public enum AlgorithmFlags
    {
        AlgorithmFlagsNone = 0,
        AlgorithmFlagsWrap = 0x10000,
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("728AB305-217D-11DA-B2A4-000E7BBB2B09")]
    public interface ICspAlgorithm
    {
        /// <summary>
        /// Returns an object identifier for this algorithm at the given key length; the result is
        /// marshaled back as a COM interface pointer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CObjectId GetAlgorithmOid([In] int Length, [In] AlgorithmFlags AlgFlags);

        [DispId(1610743811)]
        string LongName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(1610743811)]
            get;
        }

        [DispId(1610743817)]
        AlgorithmOperationFlags Operations
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1610743817)]
            get;
        }
    }
}
