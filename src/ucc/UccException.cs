/*
 * Holds an error message and a numeric error code; since the class does not derive from Exception,
 * throwing one takes a wrapper such as UccExceptionEx.
 */
using System;

namespace com.siemens.symphonia.ucc
{
    public class UccException
    {
        public const int ERROR_UNSPECIFIED = 0;
        public const int ERROR_NOLOGIN = 1;
        public const int ERROR_LIFECYCLE = 2;
        public const int ERROR_SERVER_CONNECT_FAILED = 3;
        public const int ERROR_SERVER_RECONNECT = 4;
        public const int ERROR_NOT_SUPPORTED = 5;
        /// <summary>
        /// Shutting down is coded as 100, apart from the 0 to 5 run of the other codes.
        /// </summary>
        public const int ERROR_SHUTTING_DOWN = 100;

        public String message;
        public int errorCode;

        public UccException(String message, int code)
        {
            this.message = message;
            errorCode = code;
        }

        /// <summary>
        /// Leaves message null and errorCode at 0, which equals ERROR_UNSPECIFIED.
        /// </summary>
        public UccException()
        { }

        public int ErrorCode
        {
            get
            {
                return errorCode;
            }
        }
    }
}
