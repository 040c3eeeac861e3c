using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;
using IxraRia.Drive.Application.FileSystem.Migration;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services;
using IxraRia.Drive.Application.Services.Backups;
using IxraRia.Drive.Application.Services.Sync;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Application.Services.Sync.Income.Hydration;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;
using IxraRia.Drive.Application.Services.Sync.Outcome.History;
using IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;
using IxraRia.Drive.Application.Services.Validation;
using IxraRia.Drive.Application.Services.Versions;

namespace IxraRia.Drive.Application
{
    /// <summary>
    /// The drive engine's services: sync in both directions, content and versions, validation and the entry points the
    /// application uses. The session's services are scoped to the login; the drive head adds its settings, file tree,
    /// node factory, file locker and drive service on top.
    /// </summary>
    public class DriveApplicationDependencyConfig : IDependencyConfig
    {
        public IServiceCollection Dependencies { get; } =
            new ServiceCollection()
                // settings and policies
                .AddSingleton(_ => DriveStorageRoots.CreateDefault())
                .AddSingleton(_ => new VersionRetentionPolicy())
                .AddSingleton(_ => new VersionStoreCapacityPolicy())
                .AddSingleton<HydrationSettings>()
                .AddSingleton<DirectoryResyncSettings>()

                // application level: the storage migration and the shutdown flush
                .AddSingleton<ILegacyProfileStoreFactory, LegacyProfileStoreFactory>()
                .AddSingleton<ILegacyStorageMigrationService, LegacyStorageMigrationService>()
                .AddSingleton<IFileTreeAccessor, ScopedFileTreeAccessor>()
                .AddSingleton<DriveShutdownFlushHandler>()
                .AddSingleton<IApplicationModule, DriveModule>()

                // versions, trash and tree identity
                .AddScoped<IDocumentTrash, DocumentTrash>()
                .AddScoped<IDocumentVersionStore, DocumentVersionStore>()
                .AddScoped<IBackupService>(x => new BackupService(
                    x.GetRequiredService<TempFileChecker>(),
                    x.GetRequiredService<IDocumentVersionStore>(),
                    LogManager.GetCustomLogger(nameof(BackupService))))
                .AddScoped<IAccountRootProvider, AccountRootProvider>()
                .AddScoped<ITreeIdentitySnapshotStore, TreeIdentitySnapshotStore>()
                .AddScoped<TreeRebuildIdentityCapture>()
                .AddScoped<INodeIdentityRecovery, NodeIdentityRecoveryService>()
                .AddScoped<IVersionStoreMaintenanceService, VersionStoreMaintenanceService>()

                // sync state and scheduling
                .AddScoped<SyncSuspensionState>()
                .AddScoped<IDirectorySyncBackoff, DirectorySyncBackoff>()
                .AddScoped<IAccountTreeAttribution, AccountTreeAttribution>()
                .AddScoped<IRateLimitBackoff, RateLimitBackoff>()
                .AddScoped<IDirectoryResyncScheduler, DirectoryResyncScheduler>()
                .AddScoped<ISyncActivityMonitor, SyncActivityMonitor>()
                .AddScoped<TempFileChecker>()
                .AddScoped<SyncHistoryService>()
                .AddScoped<ChangeClaims>()

                // income sync and content
                .AddScoped<IContentHydrationService, ContentHydrationService>()
                .AddScoped<IIncomeSyncService, IncomeSyncService>()

                // outcome sync
                .AddScoped<ICommitService, CommitService>()
                .AddScoped<ILocalChangeRepository, LocalChangeRepository>()
                .AddScoped<ILocalStorage, LocalStorage>()
                .AddScoped<IRemoteStorage, RemoteStorage>()
                .AddScoped<ComposedPushHandler>()
                .AddScoped<IErrorProcessor, ErrorProcessor>()
                .AddScoped<IChangesProcessingWorker, ChangesProcessingWorker>()
                .AddScoped<IOutcomeSyncWorker, OutcomeSyncWorker>()
                .AddScoped<IOutcomeSyncService, OutcomeSyncService>()

                // validation
                .AddScoped<IMoveValidationRuleSet, DefaultMoveValidationRuleSet>()
                .AddScoped<IMoveValidationService, MoveValidationService>()
                .AddScoped<IRenameValidationService, RenameValidationService>()

                // entry points of the application
                .AddScoped<IDriveEntryActionsService, DriveEntryActionsService>()
                .AddScoped<IDriveEntryInfoResolver, DriveEntryInfoResolver>();
    }
}
