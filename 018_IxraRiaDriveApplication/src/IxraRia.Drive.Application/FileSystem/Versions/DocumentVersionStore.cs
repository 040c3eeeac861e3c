using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using ILogger = IxraRia.Common.Logging.ILogger;
using LogManager = IxraRia.Common.Logging.LogManager;
using IxraRia.Common.IO;
using IxraRia.Drive.Application.Extensions;
using Newtonsoft.Json;

namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// The local persistence for document versions: an owned folder, a JSON index
/// per document, atomic write-then-rename, and a rebuild of the index from the
/// folder contents when the index cannot be read.
///
/// Files are immutable once sealed; the only write is moving a complete staged
/// file into its final place, so a half-finished version is never observable.
/// </summary>
/// <remarks>
/// <para>Concurrency: a per-document lock guards that document's index and
/// versions folder — separate documents never contend. <see cref="GetCurrentVersionId"/>,
/// <see cref="GetVersionPath"/> and <see cref="GetVersions"/> take it once and
/// return a consistent snapshot.</para>
/// <para>A version file is immutable once sealed, so a handle's version must
/// stay until the handle lets go. An explicit pin is the in-memory seam
/// holding a handle-tracked version (and the diff base of a <see cref="VersionStagingKind.Diff"/>
/// handle) until its handle closes. Collection never removes a pinned version,
/// one with an outcome reference, the current version, or a backup still
/// within its retention time.
/// Pins are deliberately not persisted: a handle never outlives the process.
/// Two <see cref="VersionPinRole"/>s keep a handle and its diff base
/// independent, so neither release can free the other's version.</para>
/// <para>Once the last version of a document is collected, its folder goes too.
/// Staged writes carry <see cref="WriteStagingExtension"/> so an in-flight write is never
/// mistaken for a sealed version. A write interrupted before its seal leaves
/// such a file behind, but <see cref="SweepOrphanStagedVersions"/> frees it.
/// </para>
/// </remarks>
[Localizable(false)]
public sealed class DocumentVersionStore : IDocumentVersionStore
{
    internal const int WriteAttempts = 3;

    private static readonly TimeSpan WriteRetryDelay = TimeSpan.FromMilliseconds(50);

    private const string IndexFileName = "versions.json";
    private const string WriteStagingExtension = ".staging";
    private const string DownloadStagingExtension = ".download";
    private const string DiffStagingExtension = ".diff";
    private const string TempExtension = ".tmp";
    private const int DocumentLockStripeCount = 256;

    private readonly string _versionsFolder;
    private readonly TimeProvider _timeProvider;
    private readonly VersionRetentionPolicy _retentionPolicy;
    private readonly IDocumentTrash _trash;
    private readonly ILogger _logger = LogManager.GetLogger();

    private readonly ConcurrentDictionary<Guid, DocumentVersionIndex> _indexes = new();
    private readonly object[] _documentLocks = CreateDocumentLocks();
    private readonly ConcurrentDictionary<HandlePinKey, VersionPin> _pinsByHandle = new();
    private readonly ConcurrentDictionary<string, byte> _stagingInFlight
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What one handle is keeping alive: its own version, or the version its
    /// unsealed diff is built against. Keyed by role so releasing one cannot
    /// free the other.
    /// </summary>
    private readonly record struct VersionPin(Guid LocalId, string VersionId);

    private readonly record struct HandlePinKey(Guid HandleId, VersionPinRole Role);

    private static object[] CreateDocumentLocks()
        => Enumerable.Range(0, DocumentLockStripeCount)
            .Select(_ => new object())
            .ToArray();

    public DocumentVersionStore(
        DriveApplicationSettings driveApplicationSettings,
        TimeProvider timeProvider,
        VersionRetentionPolicy retentionPolicy,
        IDocumentTrash trash)
    {
        _versionsFolder = driveApplicationSettings.VersionsFolder;
        _timeProvider = timeProvider;
        _retentionPolicy = retentionPolicy;
        _trash = trash;

        PathUtils.ValidateNonRootPath(_versionsFolder);
        PathUtils.ValidatePathDoesNotContainTraversals(_versionsFolder);
    }

    public VersionStagingHandle BeginVersion(Guid localId, string documentPath,
        VersionStagingKind kind = VersionStagingKind.Write)
    {
        var documentFolder = GetDocumentFolder(localId);
        // The "N" format has 32 hex digits with no hyphens or dots, which is what lets
        // IsVersionBlob tell sealed files apart by the missing dot.
        var versionId = Guid.NewGuid().ToString("N");
        var stagingPath = Path.Combine(
            documentFolder,
            versionId + GetStagingExtension(kind));

        // Held against any concurrent Collect/SweepOrphanStagedVersions of this
        // document, so the folder cannot be dropped between creation and registration.
        lock (GetDocumentLock(localId))
        {
            Directory.CreateDirectory(documentFolder);
            _stagingInFlight.TryAdd(stagingPath, 0);
        }

        return new VersionStagingHandle(localId, versionId, stagingPath, documentPath);
    }

    public string SealAsCurrent(VersionStagingHandle handle)
    {
        lock (GetDocumentLock(handle.LocalId))
        {
            return SealAsCurrentInternal(handle);
        }
    }

    public bool TrySealForPinnedHandles(VersionStagingHandle handle)
    {
        long size;
        lock (GetDocumentLock(handle.LocalId))
        {
            // Checked under the lock, so no handle can pin the version between the check and the
            // abort.
            if (!IsPinned(handle.LocalId, handle.VersionId))
            {
                // Every handle that was waiting for this version is gone, so
                // sealing it would only cost disk space.
                Abort(handle);
                return false;
            }

            // Sealed as neither current nor as a diff base. It exists only for the handles pinned
            // to it.
            size = SealInternal(handle, asCurrent: false, isSuperseded: true);
        }

        _logger.Info("Version sealed for the handles pinned to it",
            handle.LocalId, handle.VersionId, size);
        return true;
    }

    public void Abort(VersionStagingHandle handle)
    {
        // Taken out of the in-flight set before the delete. The sweeps then treat any remnant that
        // will not delete as an orphan.
        _stagingInFlight.TryRemove(handle.StagingPath, out _);
        TryDeleteFile(handle.StagingPath);
        DeleteStagingSidecars(handle.StagingPath);
    }

    public IReadOnlyList<VersionStagingHandle> TakeStagedDownloads(Guid localId, string documentPath)
    {
        var documentFolder = GetDocumentFolder(localId);
        // An early exit for a document with no folder; the listing itself happens under the lock.
        if (!Directory.Exists(documentFolder))
            return [];

        lock (GetDocumentLock(localId))
        {
            // Downloads still in flight belong to their writer; the others are
            // handed out and marked in flight for the caller.
            var handles = Directory
                .EnumerateFiles(documentFolder, "*" + DownloadStagingExtension)
                .Where(stagingPath => !_stagingInFlight.ContainsKey(stagingPath))
                .Select(stagingPath => new VersionStagingHandle(
                    localId,
                    Path.GetFileNameWithoutExtension(stagingPath),
                    stagingPath,
                    documentPath))
                .ToList();

            foreach (var handle in handles)
            {
                _stagingInFlight.TryAdd(handle.StagingPath, 0);
            }

            return handles;
        }
    }

    public void ReleaseStagedDownload(VersionStagingHandle handle)
    {
        _stagingInFlight.TryRemove(handle.StagingPath, out _);
    }

    public void ParkPendingSeal(VersionStagingHandle handle, PendingSeal pendingSeal)
    {
        ArgumentNullException.ThrowIfNull(pendingSeal);
        if (!File.Exists(handle.StagingPath))
        {
            throw new FileNotFoundException(
                $"Staged diff '{handle.VersionId}' is missing.", handle.StagingPath);
        }

        // Under the document lock for the same reason a seal is: a concurrent
        // redeem or retirement must see either the handle still in flight or its
        // record already written, never neither.
        lock (GetDocumentLock(handle.LocalId))
        {
            // The record is written before the in-flight mark is removed, so FindPendingSeal never
            // sees the diff without its record.
            PendingSealFile.Write(handle.StagingPath, pendingSeal);
            _stagingInFlight.TryRemove(handle.StagingPath, out _);
        }

        _logger.Info("Edit parked until the version it was made against is sealed",
            handle.LocalId, handle.VersionId, pendingSeal.BaseVersionId);
    }

    public (VersionStagingHandle Handle, PendingSeal PendingSeal)? TakeBackPendingSeal(
        Guid localId,
        string documentPath)
    {
        lock (GetDocumentLock(localId))
        {
            // Null when the document has no parked diff that is readable and not in flight.
            if (FindPendingSeal(localId) is not var (stagingPath, pendingSeal))
                return null;

            // Marked in flight from inside the lock, so no redeem or sweep can
            // take the parked diff while the caller writes into it.
            _stagingInFlight.TryAdd(stagingPath, 0);
            var handle = new VersionStagingHandle(
                localId,
                Path.GetFileNameWithoutExtension(stagingPath),
                stagingPath,
                documentPath);

            _logger.Info("Parked edit taken back to be written into",
                localId, handle.VersionId, pendingSeal.BaseVersionId);
            return (handle, pendingSeal);
        }
    }

    public bool HasPendingSeal(Guid localId)
    {
        lock (GetDocumentLock(localId))
        {
            return FindPendingSeal(localId) is not null;
        }
    }

    public PendingSealOutcome? RedeemPendingSeal(Guid localId)
    {
        lock (GetDocumentLock(localId))
        {
            if (FindPendingSeal(localId) is not var (stagingPath, pendingSeal))
                return null;

            // Against the version the edit was made relative to, once readable.
            // Once that version is gone, the current one is the best base left.
            var baseVersionId = pendingSeal.BaseVersionId;
            var basePath = GetBaseVersionPathInternal(localId, baseVersionId);
            // When the original base is gone, the edit is filled in from the current version
            // instead, and the outcome reports that.
            var hasBaseMovedOn = basePath is null;
            if (basePath is null)
            {
                baseVersionId = GetOrLoadIndex(localId).Current?.Id;
                basePath = baseVersionId is null
                    ? null
                    : GetVersionPathInternal(localId, baseVersionId);
            }

            if (basePath is null)
            {
                // Nothing to fill in from. Left parked to be retried once there is
                // anything to complete it against, never discarded.
                _logger.Info("Parked edit still has no version to be based on",
                    localId, pendingSeal.BaseVersionId);
                return null;
            }

            var handle = new VersionStagingHandle(
                localId,
                Path.GetFileNameWithoutExtension(stagingPath),
                stagingPath,
                pendingSeal.DocumentPath);

            _stagingInFlight.TryAdd(stagingPath, 0);
            try
            {
                BackfillStagedDiff(stagingPath, basePath, pendingSeal.WrittenRanges);
                // The internal seal is used because the document lock is already held here.
                var version = SealAsCurrentInternal(handle);

                _logger.Info("Parked edit sealed",
                    localId, version, baseVersionId, hasBaseMovedOn);
                return new PendingSealOutcome(version, hasBaseMovedOn);
            }
            catch
            {
                // The staged bytes are kept, so the redeem can simply be retried.
                _stagingInFlight.TryRemove(stagingPath, out _);
                throw;
            }
        }
    }

    public string? GetCurrentVersionId(Guid localId)
    {
        lock (GetDocumentLock(localId))
        {
            return GetOrLoadIndex(localId).Current?.Id;
        }
    }

    public string? GetCurrentVersionPath(Guid localId)
    {
        var versionId = GetCurrentVersionId(localId);
        // The lock is released before the path is built, and the file's existence is not checked;
        // HasCurrentVersion adds that check.
        return versionId is null ? null : GetVersionFilePath(localId, versionId);
    }

    public string? GetVersionPath(Guid localId, string versionId)
    {
        lock (GetDocumentLock(localId))
        {
            // Only the index entry is checked here, not whether the file exists.
            return GetOrLoadIndex(localId).Find(versionId) is null
                ? null
                : GetVersionFilePath(localId, versionId);
        }
    }

    public string? GetBaseVersionPath(Guid localId, string versionId)
    {
        lock (GetDocumentLock(localId))
        {
            return GetBaseVersionPathInternal(localId, versionId);
        }
    }

    public bool IsVersionStaged(Guid localId, string versionId)
    {
        var documentFolder = GetDocumentFolder(localId);
        // Only staged downloads and writes count; a staged diff does not.
        return File.Exists(Path.Combine(documentFolder, versionId + DownloadStagingExtension))
            || File.Exists(Path.Combine(documentFolder, versionId + WriteStagingExtension));
    }

    public bool HasCurrentVersion(Guid localId)
    {
        var path = GetCurrentVersionPath(localId);
        return path is not null && File.Exists(path);
    }

    public IReadOnlyList<DocumentVersionEntry> GetVersions(Guid localId)
    {
        lock (GetDocumentLock(localId))
        {
            return GetOrLoadIndex(localId).Versions.ToList();
        }
    }

    public string ImportAsCurrent(Guid localId, string sourceFilePath, string documentPath)
        => ImportSealed(localId, documentPath,
            handle => File.Copy(sourceFilePath, handle.StagingPath, overwrite: true));

    public string ImportAsCurrentByMoving(Guid localId, string sourceFilePath, string documentPath)
        => ImportSealed(localId, documentPath, handle =>
        {
            // The source is expected to be a staging copy owned by the caller, so
            // the move is preferred (same-volume = atomic, no byte copy). On a
            // cross-volume IOException we fall back to a copy + delete.
            try
            {
                // If deleting the source fails after the copy, the exception reaches ImportSealed,
                // which aborts the staged copy and leaves the source in place.
                File.Move(sourceFilePath, handle.StagingPath, overwrite: true);
            }
            catch (IOException)
            {
                File.Copy(sourceFilePath, handle.StagingPath, overwrite: true);
                File.Delete(sourceFilePath);
            }
        });

    public string? SetBackupToCurrent(Guid localId)
    {
        lock (GetDocumentLock(localId))
        {
            var index = GetOrLoadIndex(localId);
            var current = index.Current;
            if (current is null)
                return null;

            // The current version is flagged before the limit is applied, so it competes for a
            // slot like any other backup. With a limit of 3, backups with ordinals 2, 5 and 7 and
            // the current at 9 keep 9, 7 and 5, and 2 is dropped.
            current.IsBackup = true;
            current.RetainedAsBackupAt = _timeProvider.GetUtcNow();

            // The limit is enforced where versions accumulate, not only by
            // retention's own schedule, which could otherwise lag.
            var retained = index.Versions
                .Where(version => version.IsBackup)
                .OrderByDescending(version => version.Ordinal)
                .Take(_retentionPolicy.MaxBackupVersionsPerDocument)
                .ToHashSet();

            foreach (var dropped in index.Versions.Where(version => version.IsBackup && !retained.Contains(version)))
            {
                dropped.IsBackup = false;
            }

            // Saved before collecting, so the versions that lost their backup flag are persisted
            // as such before their files go.
            SaveIndex(localId, index);
            CollectInternal(localId, index);

            // Only a backup that survived the limit is worth returning.
            return retained.Contains(current) ? current.Id : null;
        }
    }

    public long ReleaseBackup(Guid localId)
    {
        lock (GetDocumentLock(localId))
        {
            var index = GetOrLoadIndex(localId);
            var released = false;
            foreach (var version in index.Versions.Where(version => version.IsBackup))
            {
                version.IsBackup = false;
                version.RetainedAsBackupAt = null;
                released = true;
            }

            // Nothing was a backup, so nothing is saved and nothing is collected.
            if (!released)
                return 0;

            SaveIndex(localId, index);

            // A released backup is no longer needed at all, so nothing stands
            // between it and being collected now.
            return CollectInternal(localId, index);
        }
    }

    public bool HasOpenHandles(Guid localId)
        => _pinsByHandle.Values.Any(pin => pin.LocalId == localId);

    public bool TryAddOutcomeReference(Guid localId, string versionId, Guid changeId)
    {
        lock (GetDocumentLock(localId))
        {
            var index = GetOrLoadIndex(localId);
            var version = index.Find(versionId);
            if (version is null)
                return false;

            // Adding the same change twice keeps one reference and skips the save.
            if (!version.OutcomeChangeIds.Contains(changeId))
            {
                version.OutcomeChangeIds.Add(changeId);
                SaveIndex(localId, index);
            }

            return true;
        }
    }

    public void RemoveOutcomeReference(Guid localId, Guid changeId)
    {
        lock (GetDocumentLock(localId))
        {
            var index = GetOrLoadIndex(localId);
            var changed = false;
            foreach (var version in index.Versions)
            {
                // The non-short-circuit |= makes sure every version is visited, even after one has
                // already matched.
                changed |= version.OutcomeChangeIds.Remove(changeId);
            }

            if (!changed)
                return;

            SaveIndex(localId, index);
            CollectInternal(localId, index);
        }
    }

    public void RemoveDanglingOutcomeReferences(Guid localId, IReadOnlySet<Guid> liveChangeIds)
    {
        lock (GetDocumentLock(localId))
        {
            var index = GetOrLoadIndex(localId);
            var removed = 0;
            foreach (var version in index.Versions)
            {
                removed += version.OutcomeChangeIds.RemoveAll(changeId => !liveChangeIds.Contains(changeId));
            }

            if (removed == 0)
                return;

            _logger.Warn("Released outcome references whose changes no longer exist", localId, removed);
            SaveIndex(localId, index);
            CollectInternal(localId, index);
        }
    }

    public void ClearCurrentReference(Guid localId)
    {
        lock (GetDocumentLock(localId))
        {
            var index = GetOrLoadIndex(localId);
            var current = index.Current;
            if (current is null)
                return;

            current.IsCurrent = false;
            SaveIndex(localId, index);
            CollectInternal(localId, index);
        }
    }

    public void MoveToTrash(Guid localId, string documentPath, TrashReason reason)
    {
        lock (GetDocumentLock(localId))
        {
            // The parked diff is dropped under the lock. The trash entry is added outside it,
            // before the current version is retired.
            DropPendingSealInternal(localId);
        }

        _trash.Add(localId, documentPath, reason);
        RetireCurrentVersion(localId);
    }

    public string? RetireCurrentVersion(Guid localId)
    {
        lock (GetDocumentLock(localId))
        {
            // The backup flag is set before the current reference is cleared, so the collection
            // that clearing triggers cannot take the version first. A version the backup limit
            // turned away is not flagged and is collected right then. One lock spans both calls,
            // so no reader sees the step in between.
            var retained = SetBackupToCurrent(localId);
            ClearCurrentReference(localId);
            return retained;
        }
    }

    public void DropAllReferences(Guid localId)
    {
        // Only for a document the user explicitly decided to destroy, where an
        // outcome per change is exactly what they asked to throw away.
        DropReferences(localId, includingPendingUploads: true);
    }

    public void DiscardContent(Guid localId)
    {
        // Keeps the outcome references on purpose: recorded changes may still
        // point at these versions.
        DropReferences(localId, includingPendingUploads: false);
    }

    public string? TryPinCurrent(Guid localId, Guid handleId)
    {
        lock (GetDocumentLock(localId))
        {
            var current = GetOrLoadIndex(localId).Current;
            if (current is null)
                return null;

            // Pinned under the lock, so the current version cannot be collected between reading it
            // and pinning it.
            _pinsByHandle[new HandlePinKey(handleId, VersionPinRole.Base)] =
                new VersionPin(localId, current.Id);
            return current.Id;
        }
    }

    public void RepinHandle(Guid handleId, Guid localId, string versionId)
    {
        // Replaces any earlier base pin of this handle without collecting the version it held.
        _pinsByHandle[new HandlePinKey(handleId, VersionPinRole.Base)] =
            new VersionPin(localId, versionId);
    }

    public void PinDiffVersion(Guid handleId, Guid localId, string versionId)
    {
        _pinsByHandle[new HandlePinKey(handleId, VersionPinRole.Diff)] =
            new VersionPin(localId, versionId);
    }

    public string? GetPinnedVersionId(Guid handleId)
        => GetPinnedVersionId(handleId, VersionPinRole.Base);

    public string? GetPinnedDiffVersionId(Guid handleId)
        => GetPinnedVersionId(handleId, VersionPinRole.Diff);

    public void UnpinDiff(Guid handleId) => Unpin(handleId, VersionPinRole.Diff);

    public void UnpinHandle(Guid handleId)
    {
        foreach (VersionPinRole role in Enum.GetValues<VersionPinRole>())
        {
            Unpin(handleId, role);
        }
    }

    public void UnpinAll()
    {
        // The affected documents are gathered before the pins are cleared, so each one can be
        // collected once nothing holds its versions.
        var documentIds = _pinsByHandle.Values.Select(pin => pin.LocalId).Distinct().ToList();
        _pinsByHandle.Clear();

        foreach (var localId in documentIds)
        {
            Collect(localId);
        }
    }

    public void Collect(Guid localId)
    {
        lock (GetDocumentLock(localId))
        {
            CollectInternal(localId, GetOrLoadIndex(localId));
        }
    }

    public void TrimIndexCache()
    {
        // Iterated over a snapshot of the cached documents; a document with open
        // handles keeps its index, checked again under the document's lock.
        foreach (var localId in _indexes.Keys.ToList())
        {
            lock (GetDocumentLock(localId))
            {
                if (HasOpenHandles(localId))
                    continue;

                // The cached index is dropped; the next access reloads it from disk.
                _indexes.TryRemove(localId, out _);
            }
        }
    }

    public IReadOnlyList<Guid> GetStoredDocumentIds()
    {
        if (!Directory.Exists(_versionsFolder))
            return [];

        // Folders whose names do not parse as a Guid are skipped.
        return Directory.EnumerateDirectories(_versionsFolder)
            .Select(Path.GetFileName)
            .Select(folderName => Guid.TryParse(folderName, out var id) ? id : (Guid?)null)
            .OfType<Guid>()
            .ToList();
    }

    public IReadOnlyList<Guid> GetDocumentIdsWithPendingSeal()
    {
        if (!Directory.Exists(_versionsFolder))
            return [];

        // A parked diff's record names its document by the folder it lives in;
        // the index does not know about it.
        return Directory
            .EnumerateFiles(_versionsFolder, "*.diff.pending",
                SearchOption.AllDirectories)
            .Select(recordPath => Path.GetFileName(Path.GetDirectoryName(recordPath)))
            .Select(folderName => Guid.TryParse(folderName, out var id) ? id : (Guid?)null)
            .OfType<Guid>()
            .Distinct()
            .ToList();
    }

    public int SweepOrphanStagedVersions()
    {
        // A staged write only becomes a version through the seal's atomic move, so
        // anything still carrying the staging extension with no write in flight is
        // an abandoned remnant and never a version a handle can still rely on.
        var swept = SweepStaging(WriteStagingExtension, _ => true);

        // A staged diff is only abandoned when it has no parked record; a parked
        // diff is deliberately kept.
        swept += SweepStaging(DiffStagingExtension, stagingPath => !PendingSealFile.ExistsFor(stagingPath));

        if (swept > 0)
            _logger.Info("Swept staged versions left behind by an interrupted write", swept);

        return swept;
    }

    public int SweepAbandonedDownloads(TimeSpan olderThan)
    {
        var abandonedBefore = _timeProvider.GetUtcNow() - olderThan;

        // A download staged longer ago than any streaming could plausibly take was
        // abandoned. A fresh one is the normal shape of a download still streaming
        // and must not be taken from under it.
        var swept = SweepStaging(DownloadStagingExtension, stagingPath =>
            new FileInfo(stagingPath).LastWriteTimeUtc < abandonedBefore);

        if (swept > 0)
            _logger.Info("Swept staged downloads nobody came back for", swept, olderThan);

        return swept;
    }

    /// <summary>
    /// Runs one step of an index write, retrying transient I/O and access errors
    /// up to <see cref="WriteAttempts"/> times. Disk-full is deliberately not
    /// retried: freeing a little space only postpones it.
    /// </summary>
    internal void RunWithWriteRetries(Guid localId, Action writeIndexStep)
    {
        // With WriteAttempts at 3, the step runs at most three times with two 50 ms pauses. On the
        // last attempt the filter fails, so the exception propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                writeIndexStep();
                break;
            }
            catch (Exception ex) when (
                (ex is IOException or UnauthorizedAccessException)
                && !ex.IsDiskFull()
                && attempt < WriteAttempts)
            {
                _logger.Warn("Retrying version index write", localId, attempt, ex);
                Thread.Sleep(WriteRetryDelay);
            }
        }
    }

    /// <summary>
    /// The extension a store's own staging files travel under, so the sweeps tell
    /// them apart from one another and from the sealed versions.
    /// </summary>
    private static string GetStagingExtension(VersionStagingKind kind) => kind switch
    {
        VersionStagingKind.Write => WriteStagingExtension,
        VersionStagingKind.Download => DownloadStagingExtension,
        VersionStagingKind.Diff => DiffStagingExtension,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// Forces a staged version's bytes to stable storage before the file is sealed,
    /// so a crash between the move and the next cache flush cannot leave a truncated
    /// version behind as the document's current content.
    /// </summary>
    private static void FlushToDisk(string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Sealed versions are immutable. The read-only flag is the cheap guard that
    /// turns an accidental in-place edit into a visible failure; the real protection
    /// (never writing past a seal) stays the invariant of the write pipeline.
    /// </summary>
    private static void MarkReadOnly(string filePath)
    {
        File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.ReadOnly);
    }

    /// <summary>
    /// Sealed version blobs are named bare GUIDs; staged files carry an extension
    /// and the index is <c>versions.json</c>. A GUID has no dot, which tells the two apart.
    /// </summary>
    private static bool IsVersionBlob(string filePath) => !Path.GetFileName(filePath).Contains('.');

    /// <summary>
    /// Whether the file is a staged download.
    /// </summary>
    private static bool IsStagedDownload(string filePath)
        => filePath.EndsWith(DownloadStagingExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the file is a staged diff that has been parked with a record,
    /// which keeps its document folder alive.
    /// </summary>
    private static bool IsPendingSeal(string filePath)
        => filePath.EndsWith(DiffStagingExtension, StringComparison.OrdinalIgnoreCase)
           && PendingSealFile.ExistsFor(filePath);

    /// <summary>
    /// The exact inverse of <see cref="MarkReadOnly"/>, used only on a file this
    /// store is about to move or discard — never to mutate a sealed version in place.
    /// </summary>
    private static void ClearReadOnly(string filePath)
    {
        var attributes = File.GetAttributes(filePath);
        if (attributes.HasFlag(FileAttributes.ReadOnly))
        {
            File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>
    /// Fills the parts of a parked diff that were never written from its base
    /// version, so the staged file becomes a complete version.
    /// </summary>
    private static void BackfillStagedDiff(
        string stagingPath,
        string basePath,
        IReadOnlyList<ByteRange> writtenRanges)
    {
        var writtenRangeMap = WrittenRangeMap.From(writtenRanges);
        using var versionStream = new FileStream(
            stagingPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        using var baseStream = new FileStream(
            basePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        StagedDiffBackfill.Fill(versionStream, baseStream, writtenRangeMap);
    }

    /// <summary>
    /// Drops the staged files of one kind that are not in flight and that
    /// <paramref name="isSweepable"/> says nothing awaits any more.
    /// </summary>
    private int SweepStaging(string stagingExtension, Func<string, bool> isSweepable)
    {
        if (!Directory.Exists(_versionsFolder))
            return 0;

        var swept = 0;
        foreach (var stagingPath in Directory.EnumerateFiles(
            _versionsFolder,
            "*" + stagingExtension,
            SearchOption.AllDirectories))
        {
            if (_stagingInFlight.ContainsKey(stagingPath)
                || !isSweepable(stagingPath))
                continue;

            // Skipped rather than aborting the sweep: a straggler that will not
            // delete yet may by the next pass, and one bad file must not strand
            // the rest.
            if (!TryDeleteFile(stagingPath))
                continue;

            DeleteStagingSidecars(stagingPath);
            swept++;
        }

        return swept;
    }

    /// <summary>
    /// Removes the sibling files of a staged file that is being dropped for good,
    /// so they are not stranded as orphans.
    /// </summary>
    private void DeleteStagingSidecars(string stagingPath)
    {
        var documentFolder = Path.GetDirectoryName(stagingPath);
        if (documentFolder is null || !Directory.Exists(documentFolder))
            return;

        // Sidecars are named after the staged file plus a further extension, such as a parked
        // diff's ".pending" record.
        foreach (var sidecar in Directory.EnumerateFiles(
            documentFolder,
            Path.GetFileName(stagingPath) + ".*"))
        {
            // The staged file itself is left to the caller, which deletes it separately.
            if (!sidecar.Equals(stagingPath, StringComparison.OrdinalIgnoreCase))
                TryDeleteFile(sidecar);
        }
    }

    private string SealAsCurrentInternal(VersionStagingHandle handle)
    {
        var size = SealInternal(handle, asCurrent: true, isSuperseded: false);

        _logger.Trace("Version sealed", handle.LocalId, handle.VersionId, size);
        return handle.VersionId;
    }

    /// <returns>The byte size of the sealed version.</returns>
    private long SealInternal(
        VersionStagingHandle handle,
        bool asCurrent,
        bool isSuperseded)
    {
        // Thrown before the index is touched, so a missing staged file changes nothing.
        if (!File.Exists(handle.StagingPath))
        {
            throw new FileNotFoundException(
                $"Staged version '{handle.VersionId}' is missing.", handle.StagingPath);
        }

        var index = GetOrLoadIndex(handle.LocalId);

        // Opening for write in FlushToDisk fails on a read-only file, and a staged copy can carry
        // a read-only flag over from its source, so the flag is cleared first.
        ClearReadOnly(handle.StagingPath);
        FlushToDisk(handle.StagingPath);

        var versionPath = GetVersionFilePath(handle.LocalId, handle.VersionId);
        // Measured before the move, while the staged path still names the file.
        var size = new FileInfo(handle.StagingPath).Length;

        if (asCurrent)
        {
            // Only one version is current at a time; sealing a new current unflags all earlier
            // ones.
            foreach (var version in index.Versions)
            {
                version.IsCurrent = false;
            }
        }

        // The cached index is changed before anything is written. If any step below throws, the
        // catch evicts the cache, so this entry never outlives a failed seal in memory.
        index.Versions.Add(new DocumentVersionEntry
        {
            Id = handle.VersionId,
            Ordinal = index.NextOrdinal(),
            PathAtSeal = handle.DocumentPath,
            Size = size,
            SealedAt = _timeProvider.GetUtcNow(),
            IsCurrent = asCurrent,
            IsSuperseded = isSuperseded,
        });

        // The index goes out as a draft and the file is moved into place before
        // the draft becomes the index. A crash before that final rename leaves the
        // old index standing, with the draft to be checked at the next load; the
        // index never names a file that has not landed.
        try
        {
            WriteIndexDraft(handle.LocalId, index);
            File.Move(handle.StagingPath, versionPath);
            // Cleared only after the move. The sweeps take no document lock, so a staged file
            // dropped from the in-flight set before it has moved could be deleted as an orphan
            // between the two steps.
            _stagingInFlight.TryRemove(handle.StagingPath, out _);
            DeleteStagingSidecars(handle.StagingPath);
            MarkReadOnly(versionPath);
            CommitIndexDraft(handle.LocalId);
        }
        catch
        {
            // The cached index may now diverge from what landed on disk, so it is
            // evicted: the next read reloads the on-disk state.
            _indexes.TryRemove(handle.LocalId, out _);
            throw;
        }

        // The version that was current until now is no longer live unless it is pinned, referenced
        // or a backup within its retention time, so it may go here.
        CollectInternal(handle.LocalId, index);

        return size;
    }

    /// <summary>
    /// Finds the parked diff a document holds: a <c>.diff</c> staging file that
    /// is not in flight and has a readable record. Held under the document lock
    /// by the caller.
    /// </summary>
    private (string Path, PendingSeal Seal)? FindPendingSeal(Guid localId)
    {
        var documentFolder = GetDocumentFolder(localId);
        if (!Directory.Exists(documentFolder))
            return null;

        foreach (var recordPath in Directory
                     .EnumerateFiles(documentFolder, "*" + DiffStagingExtension))
        {
            // A diff still in flight belongs to the handle writing it.
            if (_stagingInFlight.ContainsKey(recordPath))
                continue;

            // The first readable record wins. An unreadable one is passed over rather than failing
            // the search.
            var seal = PendingSealFile.ReadOrNull(recordPath, _logger);
            if (seal is not null)
                return (recordPath, seal);
        }

        return null;
    }

    /// <summary>
    /// Discards a document's parked diff, for the trash and for dropping the
    /// document's references. Held under the document lock by the caller, like
    /// every other index operation.
    /// </summary>
    private void DropPendingSealInternal(Guid localId)
    {
        if (FindPendingSeal(localId) is not var (stagingPath, pendingSeal))
            return;

        _logger.Info("Dropping a parked edit of a document that is gone",
            localId, stagingPath);

        _stagingInFlight.TryRemove(stagingPath, out _);
        TryDeleteFile(stagingPath);
        DeleteStagingSidecars(stagingPath);
    }

    private string? GetVersionPathInternal(Guid localId, string versionId)
    {
        var filePath = GetVersionFilePath(localId, versionId);
        return GetOrLoadIndex(localId).Find(versionId) is null || !File.Exists(filePath)
            ? null
            : filePath;
    }

    private string? GetBaseVersionPathInternal(Guid localId, string versionId)
    {
        var version = GetOrLoadIndex(localId).Find(versionId);
        // A superseded version is never offered as a diff base.
        return version is not null && !version.IsSuperseded
            ? GetVersionPathInternal(localId, versionId)
            : null;
    }

    /// <summary>
    /// Serializes read-modify-write of a document's index and versions folder.
    /// Locks are striped by document ID so repeated use of the same store does not
    /// retain one object per document encountered over the process lifetime.
    /// </summary>
    private object GetDocumentLock(Guid localId)
        => _documentLocks[(uint)localId.GetHashCode() % DocumentLockStripeCount];

    private string GetDocumentFolder(Guid localId) => Path.Combine(_versionsFolder, localId.ToString());

    private string GetVersionFilePath(Guid localId, string versionId)
        => Path.Combine(GetDocumentFolder(localId), versionId);

    private string GetIndexFilePath(Guid localId) => Path.Combine(GetDocumentFolder(localId), IndexFileName);

    private DocumentVersionIndex GetOrLoadIndex(Guid localId)
    {
        if (_indexes.TryGetValue(localId, out var cached))
            return cached;

        var index = LoadIndex(localId);
        _indexes[localId] = index;
        return index;
    }

    private DocumentVersionIndex LoadIndex(Guid localId)
    {
        // A draft left by an interrupted write is settled first, so the index read below is the
        // most complete one on disk.
        RecoverIndexDraftIfLeftBehind(localId);

        var indexPath = GetIndexFilePath(localId);
        if (!File.Exists(indexPath))
            return RebuildIndexFromFolder(localId);

        try
        {
            var json = File.ReadAllText(indexPath);
            var index = JsonConvert.DeserializeObject<DocumentVersionIndex>(json);
            // Deserializing text that holds no object yields null rather than throwing, so it is
            // handled as its own case.
            if (index is not null)
                return index;

            _logger.Warn("Version index is empty, rebuilding from folder", localId, indexPath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to read version index, rebuilding from folder", localId, indexPath);
        }

        return RebuildIndexFromFolder(localId);
    }

    /// <summary>
    /// Rebuilds the index from the version files in the document folder, ordered
    /// by their write time. Every version is marked as a backup pending the next
    /// retention pass.
    /// </summary>
    private DocumentVersionIndex RebuildIndexFromFolder(Guid localId)
    {
        var index = new DocumentVersionIndex();
        var documentFolder = GetDocumentFolder(localId);

        if (!Directory.Exists(documentFolder))
            return index;

        var versionFiles = new DirectoryInfo(documentFolder)
            .EnumerateFiles()
            .Where(file => IsVersionBlob(file.FullName))
            .OrderBy(file => file.LastWriteTimeUtc)
            .ToList();

        if (versionFiles.Count == 0)
            return index;

        var ordinal = 1;
        foreach (var file in versionFiles)
        {
            index.Versions.Add(new DocumentVersionEntry
            {
                Id = file.Name,
                Ordinal = ordinal++,
                Size = file.Length,
                SealedAt = file.LastWriteTimeUtc,
                IsBackup = true,
            });
        }

        _logger.Warn("Version index rebuilt from folder contents", localId, versionFiles.Count);
        return index;
    }

    private void SaveIndex(Guid localId, DocumentVersionIndex index)
    {
        try
        {
            WriteIndexDraft(localId, index);
            CommitIndexDraft(localId);
        }
        catch
        {
            // The cached index no longer matches what is on disk, so it is
            // evicted and reloaded on the next read.
            _indexes.TryRemove(localId, out _);
            throw;
        }
    }

    private void WriteIndexDraft(Guid localId, DocumentVersionIndex index)
    {
        // The draft's name has a dot, so IsVersionBlob never takes it for a version during a
        // rebuild.
        var draftPath = GetIndexFilePath(localId) + TempExtension;
        RunWithWriteRetries(localId, () =>
        {
            // Collection may have removed the folder since the last write, so it is recreated
            // every time.
            Directory.CreateDirectory(GetDocumentFolder(localId));
            File.WriteAllText(draftPath, JsonConvert.SerializeObject(index, Formatting.Indented));

            // The replacement below is atomic, but not yet durable: on Windows with
            // write-back caching the draft can stay in the cache while the directory
            // entry is already replaced. Forcing it to disk first closes the path
            // where a power loss leaves the index pointing at versions that never
            // made it. A transient flush failure is retried like the write itself.
            FlushToDisk(draftPath);
        });
    }

    /// <summary>
    /// Replaces the index with its draft. Kept apart from the draft write so the
    /// rename can be retried on its own: the draft is the complete record of what
    /// the replacement should be, so there is no reason to rewrite it when the
    /// rename fails transiently.
    /// </summary>
    private void CommitIndexDraft(Guid localId)
    {
        var indexPath = GetIndexFilePath(localId);
        RunWithWriteRetries(localId, () => File.Move(indexPath + TempExtension, indexPath, overwrite: true));
    }

    /// <summary>
    /// Promotes an index draft left behind by an interrupted write when its
    /// current version's file exists (or it has no current version), and
    /// discards it otherwise. A draft that cannot be read is discarded too.
    /// </summary>
    private void RecoverIndexDraftIfLeftBehind(Guid localId)
    {
        var indexPath = GetIndexFilePath(localId);
        var draftPath = indexPath + TempExtension;
        if (!File.Exists(draftPath))
            return;

        try
        {
            var draft = JsonConvert.DeserializeObject<DocumentVersionIndex>(File.ReadAllText(draftPath));
            var currentId = draft?.Current?.Id;
            // This mirrors the seal order: the draft is written before the version file moves. A
            // draft is therefore complete only when the file it names as current has landed. A
            // draft with no current version needs no file.
            var draftComplete = draft is not null
                && (currentId is null || File.Exists(GetVersionFilePath(localId, currentId)));

            if (draftComplete)
            {
                File.Move(draftPath, indexPath, overwrite: true);
                _logger.Info("Version index recovered from the draft of an interrupted write", localId);
            }
            else
            {
                File.Delete(draftPath);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to recover a draft version index", localId, draftPath, ex);
            // A draft that cannot be read is dropped, so the next load does not stumble over it
            // again.
            TryDeleteFile(draftPath);
        }
    }

    private void DropReferences(Guid localId, bool includingPendingUploads)
    {
        lock (GetDocumentLock(localId))
        {
            DropPendingSealInternal(localId);

            var index = GetOrLoadIndex(localId);
            foreach (var version in index.Versions)
            {
                version.IsCurrent = false;
                version.IsBackup = false;

                if (includingPendingUploads)
                    version.OutcomeChangeIds.Clear();
            }

            SaveIndex(localId, index);
            CollectInternal(localId, index);
        }
    }

    /// <returns>The summed byte size of the versions actually deleted.</returns>
    private long CollectInternal(Guid localId, DocumentVersionIndex index)
    {
        var now = _timeProvider.GetUtcNow();
        var deleted = new List<DocumentVersionEntry>();

        foreach (var version in index.Versions)
        {
            if (IsLive(localId, version, now))
                continue;

            // The file is deleted before its entry leaves the index. A file that will not delete
            // keeps its entry, so the next pass tries again. The index never forgets a file that
            // is still on disk.
            if (TryDeleteVersionFile(localId, version.Id))
                deleted.Add(version);
        }

        if (deleted.Count == 0)
            return 0;

        index.Versions.RemoveAll(deleted.Contains);

        // No empty index is written; with no versions left the document folder goes instead.
        if (index.Versions.Count == 0)
        {
            DropDocumentFolder(localId);
        }
        else
        {
            try
            {
                // By now the files are already gone. If the save fails, the on-disk index still
                // lists them, and TryDeleteVersionFile treats a missing file as deleted, so a
                // later pass removes those entries.
                SaveIndex(localId, index);
            }
            catch (Exception ex)
            {
                _logger.Warn(
                    "Failed to persist the collected index, retrying on the next pass",
                    localId, ex);
            }
        }

        _logger.Trace("Collected unreferenced versions", localId, deleted.Count);
        return deleted.Sum(version => version.Size);
    }

    private bool IsLive(Guid localId, DocumentVersionEntry version, DateTimeOffset now)
    {
        if (version.IsCurrent || version.OutcomeChangeIds.Count > 0)
            return true;

        if (IsPinned(localId, version.Id))
            return true;

        // Retention counts from when the version became a backup, falling back to when it was
        // sealed. Rebuilt entries have no such time, so their file write time applies. With a
        // one-week TTL, a backup retained six days ago is kept and one retained eight days ago is
        // collectible.
        return version.IsBackup
            && now - (version.RetainedAsBackupAt ?? version.SealedAt) < _retentionPolicy.BackupTtl;
    }

    private bool IsPinned(Guid localId, string versionId)
        => _pinsByHandle.Values.Any(pin => pin.LocalId == localId && pin.VersionId == versionId);

    private bool TryDeleteVersionFile(Guid localId, string versionId)
    {
        var filePath = GetVersionFilePath(localId, versionId);
        try
        {
            // A file that is already missing counts as deleted, so an entry whose file vanished is
            // still dropped from the index.
            if (File.Exists(filePath))
            {
                ClearReadOnly(filePath);
                File.Delete(filePath);
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warn("Failed to delete version, retrying later", localId, versionId, ex);
            return false;
        }
    }

    private void DropDocumentFolder(Guid localId)
    {
        var documentFolder = GetDocumentFolder(localId);

        // Every in-flight operation is registered under its document lock. A
        // document whose last version went while a staged file is still being
        // written into this folder must keep its folder.
        if (HasStagingInFlight(documentFolder))
            return;

        try
        {
            // The folder is removed only when no version, staged download or
            // parked diff remains in it; otherwise only the index goes.
            if (Directory.Exists(documentFolder)
                && !Directory.EnumerateFiles(documentFolder)
                    .Any(path => IsVersionBlob(path) || IsStagedDownload(path) || IsPendingSeal(path)))
            {
                // Whatever is left by now is only the index, its draft or leftover staging, so the
                // folder goes with its contents.
                Directory.Delete(documentFolder, recursive: true);
            }
            else
            {
                // A version, staged download or parked diff is still here, so the folder stays and
                // only the index is removed.
                TryDeleteFile(GetIndexFilePath(localId));
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to remove the document's version folder", localId, ex);
        }
    }

    /// <summary>
    /// The trailing separator stops a folder from matching a sibling whose name merely starts with
    /// the same characters.
    /// </summary>
    private bool HasStagingInFlight(string documentFolder)
        => _stagingInFlight.Keys.Any(stagingPath =>
            stagingPath.StartsWith(documentFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Stages content through <paramref name="stageContent"/> and seals it as
    /// the current version. A failed stage or seal leaves nothing behind.
    /// </summary>
    private string ImportSealed(
        Guid localId,
        string documentPath,
        Action<VersionStagingHandle> stageContent)
    {
        // Imports always stage as a write, so an interrupted import is cleaned up by
        // SweepOrphanStagedVersions.
        var handle = BeginVersion(localId, documentPath);
        try
        {
            stageContent(handle);
            return SealAsCurrent(handle);
        }
        catch
        {
            Abort(handle);
            throw;
        }
    }

    private bool TryDeleteFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                ClearReadOnly(filePath);
                File.Delete(filePath);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to delete file", filePath, ex);
            return false;
        }
    }

    private string? GetPinnedVersionId(Guid handleId, VersionPinRole role)
        => _pinsByHandle.TryGetValue(new HandlePinKey(handleId, role), out var pin)
            ? pin.VersionId
            : null;

    private void Unpin(Guid handleId, VersionPinRole role)
    {
        if (!_pinsByHandle.TryRemove(new HandlePinKey(handleId, role), out var pin))
            return;

        // Releasing the pin may leave its version unreferenced, so collection runs right away.
        Collect(pin.LocalId);
    }
}
