// Stand-in for the programmer host's driver framework: its exception and error codes.
namespace ViperExceptions
{
    using System;

    public enum ErrorCodes
    {
        UnknownError,
        RequestInvalid,
        Timeout,
        UnknownPart,
        DeviceMismatch,
        EraseFailed,
        WriteFlashFail,
        VerifyFlashFail,
        ReadFlashFail
    }

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message)
            : base(message)
        {
            this.ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
