/*
 * Builds a fresh group of disk stores for one firm and user on each call, with nothing cached
 * between calls. Folder settings come from the firm-user storage root, and every store below
 * shares them. The time provider and retention policy are injected once and reused for every
 * profile.
 */
using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome;

namespace IxraRia.Drive.Application.FileSystem.Migration;

/// <summary>
/// Production <see cref="ILegacyProfileStoreFactory"/>: builds the version store,
/// change repository, and snapshot store rooted at a firm user's folders under
/// the firm-user storage root.
/// </summary>
public sealed class LegacyProfileStoreFactory : ILegacyProfileStoreFactory
{
    private readonly DriveStorageRoots _storageRoots;
    private readonly TimeProvider _timeProvider;
    private readonly VersionRetentionPolicy _retentionPolicy;

    public LegacyProfileStoreFactory(
        DriveStorageRoots storageRoots,
        TimeProvider timeProvider,
        VersionRetentionPolicy retentionPolicy)
    {
        _storageRoots = storageRoots;
        _timeProvider = timeProvider;
        _retentionPolicy = retentionPolicy;
    }

    public LegacyProfileStores Create(string firm, string userId)
    {
        // Settings go through EnsureFoldersExist before any store is built.
        DriveApplicationSettings settings = DriveApplicationSettings
            .ForFirmUser(_storageRoots.FirmUserRootFolder, firm, userId)
            .EnsureFoldersExist();

        // The trash is built first because the version store takes it as a constructor argument.
        DocumentTrash trash = new(settings, _timeProvider);
        DocumentVersionStore versionStore = new(settings, _timeProvider, _retentionPolicy, trash);
        LocalChangeRepository changeRepository = new(new CommitService(settings));
        TreeIdentitySnapshotStore snapshotStore = new(settings);

        return new LegacyProfileStores(versionStore, changeRepository, snapshotStore);
    }
}
