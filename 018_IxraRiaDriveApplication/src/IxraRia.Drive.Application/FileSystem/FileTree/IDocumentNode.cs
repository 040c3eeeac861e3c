using IxraRia.Core.Domain.Entities;
using IxraRia.Drive.Application.FileSystem.Versions;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// A document of the local file tree (see <see cref="DocumentNode"/>): its content, staged edits and sealed versions.
/// </summary>
public interface IDocumentNode : IFileNode
{
    long Size { get; }
    string? BlobId { get; set; }
    string? BlobPath { get; }
    string? CurrentVersionId { get; }
    string? RejectedContentVersionId { get; set; }
    DateTime InSyncWriteTime { get; set; }
    SignatureRequest? SignatureRequest { get; set; }
    bool IsSigned { get; }
    bool HasSignatureRequest { get; }
    bool ContentAvailable { get; }
    bool HasStagedContent { get; }
    bool HasStagedDiff { get; }
    bool HasUnsavedContent { get; }
    bool HasPendingSeal { get; }
    bool IsLockedForWrite { get; }

    bool NeedsRetrieveContent();
    void ReadContent(byte[] buffer, long offset, out int bytesRead, string? pinnedVersionId = null);
    void WriteContent(byte[] buffer, long position, out int bytesWritten);
    long Resize(long length);
    string? Flush();
    void BeginContent();
    string BeginDiff(string baseVersionId, long contentSize);
    bool TryFillStagedDiff();
    bool StagedDiffCovers(long offset, int length);
    int OverlayStagedDiff(long offset, byte[] buffer, int bytesFromBase);
    PendingSealOutcome? RedeemPendingSeal();
    void ReleaseStagingHandle();
    void DropContentCache();
    void UpdateSizeMetadata(long size);
    void UpdateUnderContentLock(Action update);
    void UpdateContentState(Document cloudDocument);
    void MoveContentToTrash(TrashReason reason);
}
