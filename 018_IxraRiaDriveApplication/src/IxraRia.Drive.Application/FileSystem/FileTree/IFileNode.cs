using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Drive.Application.Services.Sync.Outcome;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// A node of the local file tree (see <see cref="FileNode"/>): a document or a directory, its place in the tree,
/// its cloud identity and its local changes.
/// </summary>
public interface IFileNode : ILocalNode, IFile
{
    new Guid LocalId { get; set; }
    string Path { get; set; }
    long? CloudId { get; }
    DateTime? CloudIdUpdatedAt { get; }
    long? CloudParentId { get; set; }
    new long AccountId { get; set; }
    bool IsDocument { get; set; }
    bool IsDirectory { get; }
    bool IsReadonly { get; set; }
    bool IsNewLocal { get; }
    bool IsSyncable { get; }
    DateTime? CloudUpdatedAt { get; set; }
    ChangeTypes LocalChanges { get; set; }
    ContentSyncStates ContentState { get; set; }
    bool HasLocalChanges { get; }
    bool IsReadyToSync { get; }
    long? OldAccountId { get; set; }
    long? OldParentId { get; set; }
    string OldPath { get; set; }
    string Error { get; set; }
    DateTime CreationTime { get; set; }
    DateTime LastWriteTime { get; set; }
    DateTime LastAccessTime { get; set; }
    NodeMetadata GetMetadata();
}
