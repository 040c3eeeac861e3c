using Newtonsoft.Json;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.Extensions;
using IxraRia.Common.IO;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Services.Sync.Outcome;

namespace IxraRia.Drive.Application.FileSystem.Migration;

/// <summary>
/// Copies a pre-versioning client's data out of the legacy <c>FS</c> folder into the versioned layout.
/// </summary>
public sealed class LegacyStorageMigrationService : ILegacyStorageMigrationService
{
    private static readonly TimeSpan FreshTreeAge = TimeSpan.FromDays(30);

    private readonly DriveStorageRoots _storageRoots;
    private readonly ILegacyProfileStoreFactory _profileStoreFactory;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger = LogManager.GetLogger();

    public LegacyStorageMigrationService(DriveStorageRoots storageRoots, ILegacyProfileStoreFactory profileStoreFactory, TimeProvider timeProvider)
    {
        _storageRoots = storageRoots;
        _profileStoreFactory = profileStoreFactory;
        _timeProvider = timeProvider;
    }

    public void RunIfNeeded()
    {
        if (!Directory.Exists(_storageRoots.LegacyFsFolder))
            return;

        var profiles = LegacyDriveLayout.DiscoverProfiles(_storageRoots.LegacyFsFolder);
        var newestTreeWriteUtc = profiles.Count == 0 ? DateTime.MinValue : profiles.Max(profile => profile.TreeLastWriteUtc);
        var quarantine = new List<QuarantinedFile>();
        var everyMigratedProfileSucceeded = true;

        foreach (var profile in profiles)
        {
            if (!IsWorthMigrating(profile, newestTreeWriteUtc))
            {
                _logger.Info("Legacy profile is abandoned; its data dies with the legacy folder", profile.Firm, profile.UserId, profile.TreeLastWriteUtc);
                continue;
            }

            try
            {
                MigrateProfile(profile, _profileStoreFactory.Create(profile.Firm, profile.UserId), quarantine);
            }
            catch (Exception exception)
            {
                everyMigratedProfileSucceeded = false;
                _logger.Error(exception, "Legacy profile migration failed; the legacy folder is kept", profile.Firm, profile.UserId);
            }
        }

        everyMigratedProfileSucceeded &= TryQuarantine(quarantine);

        if (everyMigratedProfileSucceeded)
            DeleteLegacyFolder();
    }

    /// <summary>
    /// Profiles with journaled changes, recently written trees and the newest tree are migrated.
    /// A stale tree with no journal is treated as an abandoned client.
    /// </summary>
    private bool IsWorthMigrating(LegacyProfile profile, DateTime newestTreeWriteUtc)
    {
        if (HasJournaledChanges(profile)) return true;
        if (_timeProvider.GetUtcNow().UtcDateTime - profile.TreeLastWriteUtc <= FreshTreeAge) return true;
        return profile.TreeLastWriteUtc == newestTreeWriteUtc;
    }

    private static bool HasJournaledChanges(LegacyProfile profile)
        => Directory.Exists(profile.Layout.CommitsFolder) && Directory.EnumerateFiles(profile.Layout.CommitsFolder).Any();

    private void MigrateProfile(LegacyProfile profile, LegacyProfileStores stores, List<QuarantinedFile> quarantine)
    {
        var rawTreeJson = EncryptedFileTreeStorage.ReadRawJson(profile.Layout.TreeFilePath);
        var legacyChanges = LoadLegacyChanges(profile, quarantine);

        if (rawTreeJson is null && legacyChanges.Count == 0)
            return;

        _logger.Info("Migrating a pre-versioning profile", profile.Firm, profile.UserId, legacyChanges.Count);

        var snapshot = SalvageIdentities(rawTreeJson, stores.SnapshotStore);
        var pendingContentDocuments = legacyChanges
            .Where(change => change.Change.Type == ChangeTypes.Content && change.Change.BlobPath is not null && File.Exists(change.Change.BlobPath))
            .Select(change => change.Change.LocalId)
            .ToHashSet();

        var importedBlobs = ImportHydratedBlobs(profile.Layout, stores, snapshot, pendingContentDocuments);
        var migratedChanges = MigratePendingChanges(stores, legacyChanges, quarantine);

        _logger.Info("Legacy profile migrated", profile.Firm, profile.UserId, importedBlobs, migratedChanges);
    }

    /// <summary>
    /// The identity snapshot is what lets the first versioned rescan recognise moves. Without it
    /// every renamed document is treated as a brand new file on the client's next start.
    /// </summary>
    private TreeIdentitySnapshot SalvageIdentities(string? rawTreeJson, ITreeIdentitySnapshotStore snapshotStore)
    {
        if (rawTreeJson is null)
            return new TreeIdentitySnapshot { SourceDataSchemeVersion = null, Nodes = Array.Empty<NodeIdentity>() };

        var snapshot = TreeRebuildIdentityCapture.BuildSnapshot(rawTreeJson, dataSchemeVersion: null);
        if (snapshot.Nodes.Count > 0)
            snapshotStore.Save(snapshot);

        return snapshot;
    }

    private int ImportHydratedBlobs(LegacyDriveLayout layout, LegacyProfileStores stores, TreeIdentitySnapshot snapshot, IReadOnlySet<Guid> pendingContentDocuments)
    {
        var importedBlobs = 0;

        foreach (var documentIdentity in snapshot.Nodes.Where(node => node.IsDocument))
        {
            var blobPath = Path.Combine(layout.BlobsFolder, documentIdentity.LocalId.ToString());

            if (!File.Exists(blobPath))
                continue;

            if (pendingContentDocuments.Contains(documentIdentity.LocalId))
            {
                // The queued change below carries the legacy outcome copy and becomes the new
                // current version on the first ack; adopting the draining blob would double it.
                File.Delete(blobPath);
                continue;
            }

            if (!HoldsRealBytes(documentIdentity.ContentSyncState))
            {
                File.Delete(blobPath);
                continue;
            }

            if (stores.VersionStore.GetCurrentVersionId(documentIdentity.LocalId) is not null)
            {
                // An interrupted run already adopted it; the blob is the same copy either way.
                File.Delete(blobPath);
                continue;
            }

            stores.VersionStore.ImportAsCurrentByMoving(documentIdentity.LocalId, blobPath, documentIdentity.Path);
            importedBlobs++;
        }

        return importedBlobs;
    }

    private int MigratePendingChanges(LegacyProfileStores stores, IReadOnlyList<LegacyChangeFile> legacyChanges, List<QuarantinedFile> quarantine)
    {
        var migratedChanges = 0;

        foreach (var (change, filePath) in legacyChanges.OrderBy(c => c.Change.CommittedAt))
        {
            if (stores.ChangeRepository.TryGetById(change.ChangeId, out _))
            {
                File.Delete(filePath);
                continue;
            }

            string? consumedOutcomeCopyPath = null;

            if (change.Type == ChangeTypes.Content && !TryAttachContent(stores, change, filePath, quarantine, out consumedOutcomeCopyPath))
                continue;

            change.Sequence = stores.ChangeRepository.NextSequence();
            stores.ChangeRepository.Add(change);
            migratedChanges++;

            // The outcome copy must outlive the journal write: a blob that exists only as its own
            // reference dies if the client crashes between the two.
            if (consumedOutcomeCopyPath is not null)
                File.Delete(consumedOutcomeCopyPath);

            File.Delete(filePath);
        }

        return migratedChanges;
    }

    /// <returns>
    /// True when the upload can be journaled. False only when its content is gone from every
    /// possible source and the change was quarantined.
    /// </returns>
    private bool TryAttachContent(LegacyProfileStores stores, LocalChange change, string changeFilePath, List<QuarantinedFile> quarantine, out string? consumedOutcomeCopyPath)
    {
        consumedOutcomeCopyPath = null;
        var legacyOutcomeCopyPath = change.BlobPath;

        if (legacyOutcomeCopyPath is null || !File.Exists(legacyOutcomeCopyPath))
        {
            if (TryReattachImportedContent(stores, change))
                return true;

            _logger.Error("Pending upload's content is gone; the change cannot be migrated", change.ChangeId, change.NodePath, legacyOutcomeCopyPath);
            quarantine.Add(new QuarantinedFile(change.ChangeId.ToString(), changeFilePath));
            return false;
        }

        var versionId = stores.VersionStore.ImportAsCurrent(change.LocalId, legacyOutcomeCopyPath, change.NodePath);

        if (!stores.VersionStore.TryAddOutcomeReference(change.LocalId, versionId, change.ChangeId))
        {
            // Cannot happen here: the version was created one line above.
            throw new InvalidOperationException($"Version '{versionId}' vanished between import and reference for change '{change.ChangeId}'.");
        }

        change.ContentVersionId = versionId;
        change.BlobPath = stores.VersionStore.GetVersionPath(change.LocalId, versionId);
        consumedOutcomeCopyPath = legacyOutcomeCopyPath;

        return true;
    }

    /// <summary>
    /// An earlier run may have imported the draining blobs and deleted them before the process
    /// died. The interrupted run can equally have adopted the very outcome copy the change
    /// references, attaching the new change to that version too. Either way the bytes are already
    /// versioned under this change's id.
    /// </summary>
    private bool TryReattachImportedContent(LegacyProfileStores stores, LocalChange change)
    {
        var importedVersion = stores.VersionStore.GetVersions(change.LocalId)
            .FirstOrDefault(version => version.OutcomeChangeIds.Contains(change.ChangeId));

        if (importedVersion is null)
            return false;

        change.ContentVersionId = importedVersion.Id;
        change.BlobPath = stores.VersionStore.GetVersionPath(change.LocalId, importedVersion.Id);

        _logger.Info("Pending upload's content was already imported by an interrupted run; re-attached", change.ChangeId, importedVersion.Id);
        return true;
    }

    private List<LegacyChangeFile> LoadLegacyChanges(LegacyProfile profile, List<QuarantinedFile> quarantine)
    {
        var changes = new List<LegacyChangeFile>();

        if (!Directory.Exists(profile.Layout.CommitsFolder))
            return changes;

        foreach (var filePath in Directory.EnumerateFiles(profile.Layout.CommitsFolder))
        {
            try
            {
                var change = JsonConvert.DeserializeObject<LocalChange>(File.ReadAllText(filePath));
                if (change is null)
                {
                    _logger.Error("Legacy change file is empty; quarantined for diagnosis", filePath);
                    quarantine.Add(new QuarantinedFile(Path.GetFileName(filePath), filePath));
                    continue;
                }

                changes.Add(new LegacyChangeFile(change, filePath));
            }
            catch (JsonException exception)
            {
                _logger.Error(exception, "Legacy change file is unreadable; quarantined for diagnosis", filePath);
                quarantine.Add(new QuarantinedFile(Path.GetFileName(filePath), filePath));
            }
        }

        return changes;
    }

    private readonly record struct LegacyChangeFile(LocalChange Change, string FilePath);

    private readonly record struct QuarantinedFile(string Name, string SourcePath);

    private bool TryQuarantine(IReadOnlyList<QuarantinedFile> quarantine)
    {
        if (quarantine.Count == 0)
            return true;

        var quarantineFolder = _storageRoots.FirmUserRootFolder.Combine("legacy-lost");
        var allSucceeded = true;

        foreach (var file in quarantine)
        {
            if (!File.Exists(file.SourcePath))
                continue;

            try
            {
                Directory.CreateDirectory(quarantineFolder);
                var destination = Path.Combine(quarantineFolder, FileUtils.MakeValidFileName(file.Name));
                File.Move(file.SourcePath, destination, overwrite: true);
            }
            catch (Exception exception)
            {
                allSucceeded = false;
                _logger.Error(exception, "Failed to quarantine a lost legacy change", file.SourcePath);
            }
        }

        return allSucceeded;
    }

    /// <summary>
    /// A blob holds real bytes only when the node is synced or changed locally. Every other state
    /// means the blob may be a cloud placeholder saved by an earlier download attempt and never
    /// actually fetched. An unreadable tree yields no state and is treated as placeholder-or-unknown.
    /// </summary>
    private static bool HoldsRealBytes(int? salvagedContentState)
    {
        if (salvagedContentState is null)
            return false;

        var contentState = (ContentSyncStates)salvagedContentState.Value;

        return contentState == ContentSyncStates.Synced
               || contentState.HasFlag(ContentSyncStates.ChangedLocally);
    }

    private void DeleteLegacyFolder()
    {
        try
        {
            DeleteRecursivelyClearingAttributes(_storageRoots.LegacyFsFolder);
            _logger.Info("Legacy storage folder deleted", _storageRoots.LegacyFsFolder);
        }
        catch (Exception exception)
        {
            _logger.Warn(exception, "Legacy storage folder could not be deleted; deletion is retried on the next start");
        }
    }

    /// <summary>
    /// Legacy files can be read-only, and Windows refuses to delete those.
    /// </summary>
    private static void DeleteRecursivelyClearingAttributes(string folder)
    {
        foreach (var filePath in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            File.SetAttributes(filePath, FileAttributes.Normal);

        Directory.Delete(folder, recursive: true);
    }
}
