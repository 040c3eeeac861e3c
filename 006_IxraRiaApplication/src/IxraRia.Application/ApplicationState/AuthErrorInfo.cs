/*
 * Describes an auth error by either a message key or an error code, built implicitly from a string
 * or a nullable code; a null source yields null rather than an empty record.
 */
namespace IxraRia.Application.ApplicationState
{
    public record AuthErrorInfo
    {
        public string ErrorKey { get; private set; }
        public AuthErrorCode? ErrorCode { get; private init; }

        public static implicit operator AuthErrorInfo?(string? errorKey)
        {
            return errorKey == null
                ? null
                : new()
                {
                    ErrorKey = errorKey,
                };
        }

        public static implicit operator AuthErrorInfo?(AuthErrorCode? errorCode)
        {
            return errorCode == null
                ? null
                : new()
                {
                    ErrorCode = errorCode,
                };
        }

        /// <summary>
        /// Overwrites ErrorKey and leaves ErrorCode as it was.
        /// </summary>
        public void SetError(string errorMsg)
        {
            ErrorKey = errorMsg;
        }
    }
}
