/*
 * Defines node storage whose lookups mirror IFileNodesCache, but AddOrUpdate takes a single node
 * and RemoveAccount returns a bool.
 */
using IxraRia.Core.Domain.Entities.Base;

namespace IxraRia.DataAccess.Interfaces;

public interface IFileNodesCollection
{
    void AddOrUpdate(IFile node);
    /// <summary>
    /// Replace, like Get, accepts a null parentId.
    /// </summary>
    void Replace(long accountId, long? parentId, IEnumerable<IFile> nodes);
    IEnumerable<IFile> Get(long accountId, long? parentId);
    IFile GetDirectory(long accountId, long id);
    IFile GetDocument(long accountId, long id);
    IFile Get(long accountId, long? parentId, long id);
    void Remove(params IFile[] nodes);
    void Clear();
    bool RemoveAccount(long accountId);
    void ResetDirectoryContent(long accountId, long? directoryId);
}
