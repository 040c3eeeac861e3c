namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// The local persistence of document versions (see <see cref="DocumentVersionStore"/>).
/// </summary>
public interface IDocumentVersionStore
{
    VersionStagingHandle BeginVersion(Guid localId, string documentPath, VersionStagingKind kind = VersionStagingKind.Write);
    string SealAsCurrent(VersionStagingHandle handle);
    bool TrySealForPinnedHandles(VersionStagingHandle handle);
    void Abort(VersionStagingHandle handle);
    IReadOnlyList<VersionStagingHandle> TakeStagedDownloads(Guid localId, string documentPath);
    void ReleaseStagedDownload(VersionStagingHandle handle);
    void ParkPendingSeal(VersionStagingHandle handle, PendingSeal pendingSeal);
    (VersionStagingHandle Handle, PendingSeal PendingSeal)? TakeBackPendingSeal(Guid localId, string documentPath);
    bool HasPendingSeal(Guid localId);
    PendingSealOutcome? RedeemPendingSeal(Guid localId);
    string? GetCurrentVersionId(Guid localId);
    string? GetCurrentVersionPath(Guid localId);
    string? GetVersionPath(Guid localId, string versionId);
    string? GetBaseVersionPath(Guid localId, string versionId);
    bool IsVersionStaged(Guid localId, string versionId);
    bool HasCurrentVersion(Guid localId);
    IReadOnlyList<DocumentVersionEntry> GetVersions(Guid localId);
    string ImportAsCurrent(Guid localId, string sourceFilePath, string documentPath);
    string ImportAsCurrentByMoving(Guid localId, string sourceFilePath, string documentPath);
    string? SetBackupToCurrent(Guid localId);
    long ReleaseBackup(Guid localId);
    bool HasOpenHandles(Guid localId);
    bool TryAddOutcomeReference(Guid localId, string versionId, Guid changeId);
    void RemoveOutcomeReference(Guid localId, Guid changeId);
    void RemoveDanglingOutcomeReferences(Guid localId, IReadOnlySet<Guid> liveChangeIds);
    void ClearCurrentReference(Guid localId);
    void MoveToTrash(Guid localId, string documentPath, TrashReason reason);
    string? RetireCurrentVersion(Guid localId);
    void DropAllReferences(Guid localId);
    void DiscardContent(Guid localId);
    string? TryPinCurrent(Guid localId, Guid handleId);
    void RepinHandle(Guid handleId, Guid localId, string versionId);
    void PinDiffVersion(Guid handleId, Guid localId, string versionId);
    string? GetPinnedVersionId(Guid handleId);
    string? GetPinnedDiffVersionId(Guid handleId);
    void UnpinDiff(Guid handleId);
    void UnpinHandle(Guid handleId);
    void UnpinAll();
    void Collect(Guid localId);
    void TrimIndexCache();
    IReadOnlyList<Guid> GetStoredDocumentIds();
    IReadOnlyList<Guid> GetDocumentIdsWithPendingSeal();
    int SweepOrphanStagedVersions();
    int SweepAbandonedDownloads(TimeSpan olderThan);
}
