/*
 * Reads release information, which the caller can cancel, and downloads a setup file from a
 * relative path to a destination.
 */
using IxraRia.Domain.Update;

namespace IxraRia.DataAccess.Interfaces;

public interface IUpdateClient
{
    Task<ReleaseInfo> GetReleaseInfo(CancellationToken cancellationToken = default);
    
    Task DownloadSetupFile(string setupRelativePath, string destination);
}
