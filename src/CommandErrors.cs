/*
 * Maps a thrown exception to a numeric error code by its exact runtime type, falling back to 999
 * for any type not in the table. The codes are get-only static properties, and a static dictionary
 * built from them pairs each exception type with its code. GetErrorCode is the only lookup path
 * and reads that dictionary, so it needs no set-up call.
 */
using System;
using System.Collections.Generic;

namespace GalviNia
{
    class CommandErrors
    {
        public static int GetErrorCode(Exception error)
        {
            // The key is the exact runtime type, so a subclass of a mapped exception is not found
            // and gets the unknown code.
            if (!errorCodeByType.ContainsKey(error.GetType()))
            {
                // For example, an ArgumentNullException is not a key here and yields 999.
                return CommandErrors.errorUnknown;
            }
            else
            {
                // For example, a CancelOperationException yields 110.
                return errorCodeByType[error.GetType()];
            }
        }

        /// <summary>
        /// Mapped codes run from 10 to 140 in steps of 10, well below this fallback.
        /// </summary>
        public static int errorUnknown { get; } = 999;
        public static int errorCMDNotFound { get; } = 10;
        public static int errorDifferentClientId { get; } = 20;
        public static int errorInvalidParameters { get; } = 30;
        public static int errorCryptography { get; } = 40;
        public static int errorCryptographyService { get; } = 50;
        public static int errorCryptoLibraryNative { get; } = 60;
        public static int errorNetWork { get; } = 70;
        public static int errorOperate { get; } = 80;
        public static int errorBadPsePassword { get; } = 90;
        public static int errorBadPsePath { get; } = 100;
        public static int errorCancelOperation { get; } = 110;
        public static int errorIllegalArgument {get;} = 120;
        public static int errorCryptoProCryptography { get; } = 130;
        public static int errorIOManager { get; } = 140;

        /// <summary>
        /// Static initializers run in textual order, so this table has to stay below the code
        /// properties it reads, or it would record zeros.
        /// </summary>
        static private Dictionary<Type, int> errorCodeByType = new Dictionary<Type, int>
        {
            {typeof(CmdNotFoundException), CommandErrors.errorCMDNotFound },
            {typeof(DifferentClientIdException), CommandErrors.errorDifferentClientId },
            {typeof(InvalidParameterException), CommandErrors.errorInvalidParameters },
            {typeof(CryptographyException), CommandErrors.errorCryptography },
            {typeof(CryptographyServiceException), CommandErrors.errorCryptographyService },
            {typeof(NetworkException), CommandErrors.errorNetWork },
            {typeof(OperateException), CommandErrors.errorOperate },
            {typeof(BadPsePasswordException), CommandErrors.errorBadPsePassword },
            {typeof(BadPsePathException), CommandErrors.errorBadPsePath },
            {typeof(CancelOperationException), CommandErrors.errorCancelOperation },
            {typeof(CryptoLibraryNativeException), CommandErrors.errorCryptoLibraryNative },
            {typeof(IllegalArgumentException), CommandErrors.errorIllegalArgument },
            {typeof(CspCryptographyException), CommandErrors.errorCryptoProCryptography },
            {typeof(IOManagerException), CommandErrors.errorIOManager }
        };
    }
}
