using System.Runtime.InteropServices;
using DokanNet;
using IxraRia.Common;
using IxraRia.Common.IO;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;

/// <summary>
/// Converts an exception raised while processing a Dokan callback into the NTSTATUS reported to the kernel.
/// Specific exception types are matched first; an IOException falls back to its Win32 error code and then
/// its HRESULT, any other exception to its HRESULT.
/// </summary>
public static class ExceptionToStatus
{
    public static NtStatus Convert(this System.Exception? exception)
    {
        return exception switch
        {
            // STATUS_NO_SUCH_DEVICE
            ObjectDisposedException => unchecked((NtStatus)0xC000000E),

            // Usually thrown when no operation assigned concrete status code.
            // STATUS_UNSUCCESSFUL
            InvalidOperationException => unchecked((NtStatus)0xC0000001),
            AggregateException => DokanResult.Error,

            UnauthorizedAccessException => OperationStatuses.AccessDenied,
            FileNotFoundException => DokanResult.FileNotFound,
            DirectoryNotFoundException => DokanResult.PathNotFound,

            NotImplementedException => DokanResult.NotImplemented,

            // The sync-over-async tree access outlived DokanCallbackBudget's deadline.
            // STATUS_IO_TIMEOUT
            TimeoutException => unchecked((NtStatus)0xC00000B5),
            // STATUS_INVALID_DEVICE_REQUEST
            NotSupportedException => unchecked((NtStatus)0xC0000010),

            ArgumentNullException or ArgumentOutOfRangeException or ArgumentException => DokanResult.InvalidParameter,

            // STATUS_OBJECT_PATH_INVALID
            PathTooLongException => unchecked((NtStatus)0xC0000039),
            // STATUS_END_OF_FILE
            EndOfStreamException => unchecked((NtStatus)0xC0000011),
            // STATUS_DATA_ERROR
            InvalidDataException => unchecked((NtStatus)0xC000003E),

            // A plain IOException is classified by the Win32 error it carries, then by its HRESULT.
            IOException io => Win32ErrorCodes.Of(io) switch
            {
                32 => DokanResult.SharingViolation,
                // STATUS_FILE_LOCK_CONFLICT
                33 => unchecked((NtStatus)0xC0000054),
                // STATUS_END_OF_FILE
                38 => unchecked((NtStatus)0xC0000011),
                39 or 112 => DokanResult.DiskFull,
                5 => OperationStatuses.AccessDenied,
                2 => DokanResult.FileNotFound,
                3 => DokanResult.PathNotFound,
                18 => unchecked((NtStatus)0xC000007B),
                87 => DokanResult.InvalidParameter,
                80 => DokanResult.FileExists,
                _ => MapHResult(io.HResult)
            },

            null => DokanResult.Error,
            _ => MapHResult(Marshal.GetHRForException(exception))
        };
    }

    private static NtStatus MapHResult(int hResult) => hResult switch
    {
        // E_NOTIMPL
        unchecked((int)0x80004001) => DokanResult.NotImplemented,
        // E_FAIL -> STATUS_UNSUCCESSFUL
        unchecked((int)0x80004005) => unchecked((NtStatus)0xC0000001),
        unchecked((int)0x80070002) => DokanResult.FileNotFound,
        unchecked((int)0x80070003) => DokanResult.PathNotFound,
        unchecked((int)0x80070005) => OperationStatuses.AccessDenied,
        unchecked((int)0x80070020) => DokanResult.SharingViolation,
        // STATUS_FILE_LOCK_CONFLICT
        unchecked((int)0x80070021) => unchecked((NtStatus)0xC0000054),
        unchecked((int)0x80070057) => DokanResult.InvalidParameter,
        unchecked((int)0x80070070) => DokanResult.DiskFull,
        // ERROR_ALREADY_EXISTS -> STATUS_OBJECT_NAME_COLLISION
        unchecked((int)0x800700B7) => DokanResult.FileExists,
        // Any other failure HRESULT reports an error, never success.
        _ => hResult < 0 ? DokanResult.Error : DokanResult.Success
    };
}
