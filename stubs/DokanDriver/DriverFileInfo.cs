// Stand-in for the Dokan driver's (dokan2) per-open file object: the IDokanFileInfo that the driver hands every callback.
// It keeps what the drive's handlers read and set (Context, IsDirectory, DeletePending, ProcessId). GetRequestor, the
// requestor's Windows token, is Windows-only and is not served here.
using System.Security.Principal;
using DokanNet;

namespace IxraRia.DokanDriver;

public sealed class DriverFileInfo : IDokanFileInfo
{
    public object? Context { get; set; }

    public bool IsDirectory { get; set; }

    public bool DeletePending { get; set; }

    public bool NoCache => false;

    public bool PagingIo => false;

    public int ProcessId { get; } = Environment.ProcessId;

    public bool SynchronousIo => true;

    public bool WriteToEndOfFile => false;

    public WindowsIdentity GetRequestor() =>
        throw new PlatformNotSupportedException("The requestor's Windows token exists only under the Dokan driver on Windows.");

    public bool TryResetTimeout(int milliseconds) => true;
}
