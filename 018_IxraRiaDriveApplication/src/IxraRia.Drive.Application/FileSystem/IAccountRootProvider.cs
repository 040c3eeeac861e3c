using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Drive.Application.FileSystem;

/// <summary>
/// Gives an account's root directory on the server.
/// </summary>
public interface IAccountRootProvider
{
    Task<Directory> GetAsync(long accountId);
}
