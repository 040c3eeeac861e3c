/*
 * Declares directory operations scoped by a long account id: getting the root, listing the
 * children of a parent, fetching one directory, and creating, moving, renaming and deleting
 * directories.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Domain.ApiArgs;
using IxraRia.DataAccess.Clients;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.DataAccess.Interfaces;

public interface IDirectoryClient
{
    Task<Directory> GetRoot(long accountId);
    Task<List<Directory>> GetDirectories(long accountId, long parentId, bool forceUpdate = false, CancellationToken cancellationToken = default);
    Task<Directory> Get(long accountId, long id, bool forceUpdate = false);
    Task<Directory> Create(long accountId, long parentId, string name, string clientAccessRight = null);
    /// <summary>
    /// Move alone returns a MoveDirectoryResult rather than a Directory, and its newAccountId is
    /// nullable while newParentId is not.
    /// </summary>
    Task<MoveDirectoryResult> Move(long accountId, long id, long? newAccountId, long newParentId);
    Task<Directory> Rename(long accountId, long parentId, long id, string newName);

    Task Delete(long accountId, long id);
}
