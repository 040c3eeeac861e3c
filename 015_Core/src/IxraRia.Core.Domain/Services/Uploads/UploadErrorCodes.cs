/*
 * Stable string error codes for upload failures, plus a mapping from the validator's error types
 * to the matching codes. Only three validator cases map to a named code. The other constants are
 * available for failures outside validation, such as timeouts, conversion problems, virus-scan
 * rejection and server errors.
 */
using static IxraRia.Core.Domain.Services.Uploads.FileUploadValidator;

namespace IxraRia.Core.Domain.Services.Uploads;

public static class UploadErrorCodes
{
    // File validation error codes
    public const string FileNotFound = "FILE_NOT_FOUND";
    public const string FileTooLarge = "FILE_TOO_LARGE";
    public const string EmptyFile = "EMPTY_FILE";
    public const string UnsupportedFormat = "UNSUPPORTED_FORMAT";

    public const string TargetDirectoryDeleted = "TARGET_DIRECTORY_DELETED";
    public const string UploadTimeout = "UPLOAD_TIMEOUT";
    public const string NoInternetConnection = "NO_INTERNET_CONNECTION";
    public const string PrintingFailure = "PRINTING_FAILURE";
    public const string PrintJobAborted = "PRINT_JOB_ABORTED";
    public const string ConversionFailure = "CONVERSION_FAILURE";
    public const string FileDamaged = "FILE_DAMAGED";
    public const string UnknownUploadFailure = "UNKNOWN_UPLOAD_FAILURE";
    public const string ContentRejected = "CONTENT_REJECTED";
    public const string UnknownPreparingFailure = "UNKNOWN_PREPARING_FAILURE";
    public const string ServerError = "SERVER_ERROR";
    public const string RejectedByVirusScan = "REJECTED_BY_VIRUS_SCAN";
    public const string RejectedTooLarge = "REJECTED_TOO_LARGE";

    /// <summary>
    /// FileTooLarge, EmptyFile and UnsupportedFormat map to codes with the same names. None, or any
    /// other value, yields the literal "UNKNOWN", which is not one of the declared constants.
    /// </summary>
    public static string FromErrorType(ValidationErrorType errorType)
    {
        return errorType switch
        {
            ValidationErrorType.FileTooLarge => FileTooLarge,
            ValidationErrorType.EmptyFile => EmptyFile,
            ValidationErrorType.UnsupportedFormat => UnsupportedFormat,
            _ => "UNKNOWN"
        };
    }
}
