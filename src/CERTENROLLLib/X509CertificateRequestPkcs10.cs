/*
 * Declares embedded COM enums used in certificate enrollment. Each enum is bound by TypeIdentifier
 * to the type library's enum name, so it stays type-equivalent with other embedded copies.
 */
using CERTENROLLLib;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.InstallResponseRestrictionFlags")]
    public enum InstallResponseRestrictionFlags
    {
        /// <summary>
        /// These values are distinct single bits, so they can be OR-ed together:
        /// AllowNoOutstandingRequest | AllowUntrustedCertificate gives 3.
        /// </summary>
        AllowNone = 0,
        AllowNoOutstandingRequest = 1,
        AllowUntrustedCertificate = 2,
        AllowUntrustedRoot = 4,
    }

    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509CertificateEnrollmentContext")]
    public enum X509CertificateEnrollmentContext
    {
        ContextNone = 0,
        ContextUser = 1,
        ContextMachine = 2,
        ContextAdministratorForceMachine = 3,
    }

    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509KeySpec")]
    public enum X509KeySpec
    {
        XCN_AT_NONE = 0,
        XCN_AT_KEYEXCHANGE = 1,
        XCN_AT_SIGNATURE = 2,
    }

    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509PrivateKeyVerify")]
    public enum X509PrivateKeyVerify
    {
        /// <summary>
        /// These are not single bits: VerifySmartCardSilent (3) equals VerifySilent (1) |
        /// VerifySmartCardNone (2), so test for it by equality rather than by masking.
        /// </summary>
        VerifyNone = 0,
        VerifySilent = 1,
        VerifySmartCardNone = 2,
        VerifySmartCardSilent = 3,
        VerifyAllowUI = 4,
    }
}
