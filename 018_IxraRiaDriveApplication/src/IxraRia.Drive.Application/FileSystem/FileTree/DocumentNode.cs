using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using Newtonsoft.Json;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// The document node both node implementations derive from. Its content is kept by the
/// <see cref="IDocumentVersionStore"/> as sealed versions; an edit goes to a staging file held by a
/// <see cref="DocumentContentStore"/> and becomes the current version when it is flushed.
/// </summary>
public abstract class DocumentNode : FileNode, IDocumentNode
{
    private static readonly ILogger Logger = LogManager.GetLogger();

    private readonly IDocumentVersionStore _versionStore;
    private readonly IBackupService? _backupService;
    private readonly DocumentContentStore _content;
    private readonly object _contentLock = new();

    // The version a staged diff was begun against; its unwritten bytes come from there.
    private string? _diffBaseVersionId;

    protected DocumentNode(string path, IDocumentVersionStore versionStore, IBackupService? backupService = null)
        : base(path, isDocument: true)
    {
        ArgumentNullException.ThrowIfNull(versionStore);
        _versionStore = versionStore;
        _backupService = backupService;
        _content = new DocumentContentStore(path, Logger);
    }

    public long Size { get; set; }

    public string? BlobId { get; set; }

    public string? RejectedContentVersionId { get; set; }

    public DateTime InSyncWriteTime { get; set; }

    public SignatureRequest? SignatureRequest { get; set; }

    [JsonIgnore]
    public bool IsSigned => SignatureRequest?.SignatureStatus == SignatureStatus.Signed;

    [JsonIgnore]
    public bool HasSignatureRequest => SignatureRequest != null;

    [JsonIgnore]
    public string? CurrentVersionId => _versionStore.GetCurrentVersionId(LocalId);

    [JsonIgnore]
    public string? BlobPath => _versionStore.GetCurrentVersionPath(LocalId);

    [JsonIgnore]
    public bool ContentAvailable => HasStagedContent || _versionStore.HasCurrentVersion(LocalId);

    [JsonIgnore]
    public bool HasStagedContent => _content.HasStaging;

    [JsonIgnore]
    public bool HasStagedDiff => _content.HasStagedDiff;

    [JsonIgnore]
    public bool HasUnsavedContent => _content.HasUnsavedContent;

    [JsonIgnore]
    public bool HasPendingSeal => _versionStore.HasPendingSeal(LocalId);

    [JsonIgnore]
    public bool IsLockedForWrite => HasStagedContent;

    public override NodeMetadata GetMetadata() =>
        new(Name, CreationTime, LastAccessTime, LastWriteTime, Size);

    /// <summary>
    /// True when the document's content is on the server only: nothing is staged and no version is kept here.
    /// </summary>
    public bool NeedsRetrieveContent() =>
        !IsNewLocal && !HasStagedContent && _versionStore.GetCurrentVersionId(LocalId) is null;

    public void ReadContent(byte[] buffer, long offset, out int bytesRead, string? pinnedVersionId = null)
    {
        lock (_contentLock)
        {
            var sourcePath = (pinnedVersionId is null ? null : _versionStore.GetVersionPath(LocalId, pinnedVersionId))
                             ?? _versionStore.GetCurrentVersionPath(LocalId);
            bytesRead = _content.Read(sourcePath ?? string.Empty, offset, buffer).BytesRead;
            LastAccessTime = DateTime.UtcNow;
        }
    }

    public void WriteContent(byte[] buffer, long position, out int bytesWritten)
    {
        lock (_contentLock)
        {
            EnsureStaging();
            Size = _content.Write(position, buffer);
            bytesWritten = buffer.Length;
            LastWriteTime = DateTime.UtcNow;
        }
    }

    public long Resize(long length)
    {
        lock (_contentLock)
        {
            EnsureStaging();
            Size = _content.Resize(length);
            LastWriteTime = DateTime.UtcNow;
            return Size;
        }
    }

    /// <summary>
    /// Stages empty content for a document created here.
    /// </summary>
    public void BeginContent()
    {
        lock (_contentLock)
        {
            if (_content.HasStaging) return;

            _content.AdoptStaging(_versionStore.BeginVersion(LocalId, Path), seedFromPath: null);
        }
    }

    /// <summary>
    /// Stages an edit as a diff over <paramref name="baseVersionId"/>, whose content is still on its way.
    /// </summary>
    /// <returns>The version the staged diff becomes once sealed.</returns>
    public string BeginDiff(string baseVersionId, long contentSize)
    {
        lock (_contentLock)
        {
            var staging = _versionStore.BeginVersion(LocalId, Path, VersionStagingKind.Diff);
            _content.AdoptStagingAsDiff(staging, contentSize);
            _diffBaseVersionId = baseVersionId;
            Size = contentSize;
            return staging.VersionId!;
        }
    }

    /// <summary>
    /// Fills the unwritten bytes of a staged diff from its base version. False while the base is not here.
    /// </summary>
    public bool TryFillStagedDiff()
    {
        lock (_contentLock)
        {
            if (!_content.HasStagedDiff) return true;

            var basePath = GetDiffBasePath();
            if (basePath is null) return false;

            _content.BackfillFrom(basePath);
            return true;
        }
    }

    public bool StagedDiffCovers(long offset, int length) => _content.DiffCovers(offset, length);

    public int OverlayStagedDiff(long offset, byte[] buffer, int bytesFromBase)
    {
        lock (_contentLock)
        {
            return _content.OverlayDiff(offset, buffer, bytesFromBase);
        }
    }

    /// <summary>
    /// Seals the staged content as the document's current version.
    /// </summary>
    /// <returns>
    /// The sealed version, or <c>null</c> when nothing was sealed: nothing was written, the content is the same as
    /// the current version, or a diff whose base has not arrived yet was parked until it does.
    /// </returns>
    public string? Flush()
    {
        lock (_contentLock)
        {
            if (!_content.HasStaging) return null;

            if (_content.HasStagedDiff && !TryFillStagedDiff())
            {
                var (diff, writtenRanges) = _content.DetachStagedDiff()!.Value;
                _versionStore.ParkPendingSeal(diff, new PendingSeal(_diffBaseVersionId, Path, writtenRanges));
                _diffBaseVersionId = null;
                return null;
            }

            var currentPath = _versionStore.GetCurrentVersionPath(LocalId);
            var unchanged = !_content.HasUnsavedContent ||
                            (currentPath is not null && _content.StagedContentMatches(currentPath));
            var staging = _content.DetachStaging()!.Value;
            _diffBaseVersionId = null;

            if (unchanged && currentPath is not null)
            {
                _versionStore.Abort(staging);
                return null;
            }

            _backupService?.SaveBackup(this);
            var versionId = _versionStore.SealAsCurrent(staging);
            Size = new FileInfo(_versionStore.GetVersionPath(LocalId, versionId)!).Length;
            ContentState |= ContentSyncStates.ChangedLocally;
            return versionId;
        }
    }

    /// <summary>
    /// Seals an edit a previous session parked until its base version arrived.
    /// </summary>
    public PendingSealOutcome? RedeemPendingSeal()
    {
        lock (_contentLock)
        {
            var outcome = _versionStore.RedeemPendingSeal(LocalId);
            if (outcome?.SealedVersionId is not { } versionId) return outcome;

            Size = new FileInfo(_versionStore.GetVersionPath(LocalId, versionId)!).Length;
            LastWriteTime = DateTime.UtcNow;
            ContentState |= ContentSyncStates.ChangedLocally;
            return outcome;
        }
    }

    public void ReleaseStagingHandle() => _content.ReleaseStagingHandle();

    /// <summary>
    /// Lets the cached content go: the current version is no longer kept for the document, and its content is
    /// downloaded again when it is next read.
    /// </summary>
    public void DropContentCache()
    {
        lock (_contentLock)
        {
            _versionStore.ClearCurrentReference(LocalId);
        }
    }

    public void UpdateSizeMetadata(long size) => Size = size;

    public void UpdateUnderContentLock(Action update)
    {
        lock (_contentLock)
        {
            update();
        }
    }

    /// <summary>
    /// Takes the server's document as it is now: a new blob replaces the cached content, which is downloaded again
    /// when it is next read.
    /// </summary>
    public void UpdateContentState(Document cloudDocument)
    {
        lock (_contentLock)
        {
            SignatureRequest = cloudDocument.SignatureRequest;

            if (cloudDocument.BlobSignedId == BlobId && cloudDocument.UpdatedAt == CloudUpdatedAt)
                return;

            var blobChanged = cloudDocument.BlobSignedId != BlobId;
            BlobId = cloudDocument.BlobSignedId;
            CloudUpdatedAt = cloudDocument.UpdatedAt;
            LastWriteTime = cloudDocument.UpdatedAt ?? LastWriteTime;
            Size = cloudDocument.Size;

            if (blobChanged && CurrentVersionId is not null)
            {
                Logger.Debug("The server holds new content, the cached content is dropped", Path, BlobId);
                _versionStore.ClearCurrentReference(LocalId);
            }

            ContentState &= ~ContentSyncStates.ChangedRemotely;
        }
    }

    /// <summary>
    /// Moves the content of a document that left the tree to the trash; a temp file's content is discarded instead.
    /// </summary>
    public void MoveContentToTrash(TrashReason reason)
    {
        lock (_contentLock)
        {
            if (_content.DetachStaging() is { } staging)
                _versionStore.Abort(staging);

            if (_backupService?.TryDiscardTempContent(this) == true)
                return;

            _versionStore.MoveToTrash(LocalId, Path, reason);
        }
    }

    private void EnsureStaging()
    {
        if (_content.HasStaging) return;

        _content.AdoptStaging(_versionStore.BeginVersion(LocalId, Path), _versionStore.GetCurrentVersionPath(LocalId));
    }

    private string? GetDiffBasePath() =>
        (_diffBaseVersionId is null ? null : _versionStore.GetBaseVersionPath(LocalId, _diffBaseVersionId))
        ?? _versionStore.GetCurrentVersionPath(LocalId);
}
