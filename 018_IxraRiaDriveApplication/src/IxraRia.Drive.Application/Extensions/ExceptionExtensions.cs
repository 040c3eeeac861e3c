using IxraRia.Common.IO;

namespace IxraRia.Drive.Application.Extensions;

public static class ExceptionExtensions
{
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorDiskFull = 112;
    private const int NoSpaceLeftOnDevice = 28; // ENOSPC, the HResult of the same failure off Windows

    /// <summary>
    /// True when the exception, or one inside it, says the disk is full.
    /// </summary>
    public static bool IsDiskFull(this Exception exception) =>
        exception switch
        {
            IOException io when Win32ErrorCodes.Of(io) is ErrorHandleDiskFull or ErrorDiskFull => true,
            IOException io when !OperatingSystem.IsWindows() && io.HResult == NoSpaceLeftOnDevice => true,
            { InnerException: { } inner } => inner.IsDiskFull(),
            _ => false
        };
}
