using IxraRia.Core.Domain.Repositories;
using IxraRia.DataAccess.Interfaces;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.DataAccess.Repositories;

/// <summary>The folders of an account, read through the directory client (its cache first).</summary>
public class DirectoryRepository : IDirectoryRepository
{
    private readonly IDirectoryClient _directoryClient;

    public DirectoryRepository(IDirectoryClient directoryClient)
    {
        _directoryClient = directoryClient;
    }

    public Task<Directory> Get(long accountId, long directoryId) =>
        _directoryClient.Get(accountId, directoryId);

    public Task<List<Directory>> GetDirectories(long accountId, long parentDirectoryId) =>
        _directoryClient.GetDirectories(accountId, parentDirectoryId);
}
