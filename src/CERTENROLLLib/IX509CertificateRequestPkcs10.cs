/*
 * Declares the embedded COM interface for a PKCS #10 certificate request, extending
 * IX509CertificateRequest. Its members build the request from a private key, get or set its
 * subject, read its extensions and toggle SuppressDefaults. Each property's getter and setter
 * share the property's dispatch ID.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    [ComImport]
    [Guid("728AB342-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeIdentifier]
    public interface IX509CertificateRequestPkcs10 : IX509CertificateRequest
	{
		[DispId(1610743820)]
		bool SuppressDefaults
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743820)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743820)]
			[param: In]
			set;
		}

		/// <summary>
		/// The context chooses a user, machine or forced-machine enrollment. Strings cross as BSTRs
		/// and the key as a COM interface pointer.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610809345)]
		void InitializeFromPrivateKey([In] X509CertificateEnrollmentContext Context, [In][MarshalAs(UnmanagedType.Interface)] CX509PrivateKey pPrivateKey, [In][MarshalAs(UnmanagedType.BStr)] string strTemplateName);

		[DispId(1610809357)]
		CX500DistinguishedName Subject
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Interface)]
			set;
		}

		[DispId(1610809366)]
		CX509Extensions X509Extensions
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809366)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
}
