/*
 * Defines a cache of IFile nodes addressed by account, an optional parent and an id, with
 * per-directory replace and reset, per-account drop, and Save inherited from ICacheBase.
 */
using System.Diagnostics.CodeAnalysis;
using IxraRia.Core.Domain.Entities.Base;

namespace IxraRia.DataAccess.Interfaces;

public interface IFileNodesCache : ICacheBase
{
    IEnumerable<IFile> Get(long accountId, long? parentId);
    IFile Get(long accountId, long? parentId, long id);
    IFile GetDirectory(long accountId, long id);
    IFile GetDocument(long accountId, long id);

    void AddOrUpdate(params IFile[] cloudNode);

    void Remove(params IFile[] nodes);

    void Replace(long accountId, long? parentId, IEnumerable<IFile> newNodes);

    void Clear();
    /// <summary>
    /// TryGet requires a non-null parentId, and NotNullWhen(true) tells the compiler that node is
    /// non-null whenever the method returns true.
    /// </summary>
    bool TryGet(long accountId, long parentId, long id, [NotNullWhen(true)] out IFile node);
    void Drop(long accountId);

    void ResetDirectory(long accountId, long? directoryId);
}
