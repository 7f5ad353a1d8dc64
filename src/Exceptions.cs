/*
 * Declares the program's exception types. All but CryptoLibraryNativeException add nothing to
 * Exception except a distinct type, so handlers tell failures apart by type. Each one takes an
 * optional inner exception, which keeps the cause in the chain that Root.ParseExceptionTree walks
 * through InnerException.
 */
using System;

namespace GalviNia
{
    /// <summary>
    /// The exceptions that CommandErrors maps to reply codes; each is thrown in the forms its
    /// callers use.
    /// </summary>
    public class CmdNotFoundException : Exception
    {
        public CmdNotFoundException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class DifferentClientIdException : Exception
    {
        public DifferentClientIdException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class InvalidParameterException : Exception
    {
        public InvalidParameterException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class CryptographyException : Exception
    {
        public CryptographyException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class CryptographyServiceException : Exception
    {
        public CryptographyServiceException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class NetworkException : Exception
    {
        public NetworkException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class OperateException : Exception
    {
        public OperateException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class BadPsePasswordException : Exception
    {
        public BadPsePasswordException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class BadPsePathException : Exception
    {
        public BadPsePathException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class CancelOperationException : Exception
    {
        public CancelOperationException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class IOManagerException : Exception
    {
        public IOManagerException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    public class CspCryptographyException : Exception
    {
        public CspCryptographyException(string msg, Exception inner = null) : base(msg, inner) { }
    }

    /// <summary>
    /// Carries the native library's error code, which the managers read to tell a wrong password
    /// (169) or a cancelled action (179) from other failures.
    /// </summary>
    public class CryptoLibraryNativeException : Exception
    {
        /// <summary>
        /// This is 0 when no code is given, as when CryptoLibraryBridge fails to load the library
        /// or to find an export.
        /// </summary>
        public int errorCode { get; private set; }

        /// <summary>
        /// errorCode comes before inner, so a caller that passes an inner exception without a code
        /// has to name the argument.
        /// </summary>
        public CryptoLibraryNativeException(string msg, int errorCode = 0, Exception inner = null) : base(msg, inner)
        {
            this.errorCode = errorCode;
        }
    }
}
