/*
 * Builds the drive's service registrations: each read of Dependencies fills a new collection with
 * core services, domain specifications, then file-system services and handlers. Most registrations
 * are scoped, so one scope gets one drive configuration, file tree, handle manager and handler set
 * that share instances. Connection state, process lookup and metrics are singletons shared across
 * scopes. Several services the factories request, such as IUserInfo and IConnectionInfo, are not
 * added here, so resolving them fails unless they come from another registration source.
 */
using System;
using DokanNet;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Common;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Diagnostics;
using IxraRia.Common.Diagnostics.Metrics;
using IxraRia.Core.Domain.Specifications;
using IxraRia.Drive.Application;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Win.Application.FileSystem;
using IxraRia.Drive.Win.Application.FileSystem.Diagnostics;
using IxraRia.Drive.Win.Application.FileSystem.Handlers;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.FileOpen;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.FileReadWrite;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.TreeReadWrite;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using IxraRia.Drive.Win.Application.FileSystem.Notifications;
using IxraRia.Drive.Win.Application.FileSystem.Staging;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Drive.Win.Application
{
    public class WinDriveDependencyConfig : IDependencyConfig
    {
        public IServiceCollection Dependencies
        {
            get
            {
                // A fresh collection on every access, so two reads of the property give two
                // independent collections.
                var dependencies = new ServiceCollection();
                RegisterCoreServices(dependencies);
                RegisterSpecifications(dependencies);
                RegisterFileSystemServices(dependencies);
                return dependencies;
            }
        }

        private static void RegisterCoreServices(IServiceCollection dependencies)
        {
            // Settings are built per scope from the current user's profile, and EnsureFoldersExist
            // runs when the scope first resolves them, not at registration.
            dependencies.AddScoped(x => DriveApplicationSettings.ForProfile(x.GetRequiredService<IUserInfo>()).EnsureFoldersExist());

            // IConnectionState is the same singleton object as IConnectionInfo, obtained by a cast
            // that throws InvalidCastException on first resolution if that implementation does not
            // also implement IConnectionState.
            dependencies.AddSingleton(static x => (IConnectionState)x.GetRequiredService<IConnectionInfo>());
            dependencies.AddSingleton<IProcessInfoResolver, ProcessInfoResolver>();
            // Operation timings of the file system's callbacks: kept only when the options enable them.
            dependencies.AddSingleton<PerformanceMetricsOptions>();
            dependencies.AddSingleton<IMetricsSink, FileMetricsSink>();
            dependencies.AddSingleton<IOperationMetrics, OperationMetrics>();
        }

        private static void RegisterFileSystemServices(IServiceCollection dependencies)
        {
            // Each scope reads the mount settings file anew. When the file is missing, of another
            // version or holds an invalid path, the installer letter is normalized (' x: ' becomes
            // 'X:', anything unusable becomes 'T:') and saved back.
            dependencies.AddScoped(_ => WinDriveConfig.CreateDefault());

            dependencies.AddScoped<DokanVolumeBinding>();
            dependencies.AddScoped<IDriveViewNotifier, DokanDriveViewNotifier>();
            dependencies.AddScoped<DirectoryViewRefreshHandler>();

            dependencies.AddScoped<IDriveService, WinDriveService>();
            dependencies.AddScoped<IWinFileSystemFactory, WinFileSystemFactory>();

            dependencies.AddScoped<IHandleManager, WinHandleManager>();
            dependencies.AddScoped<FileLocker>();

            // The tree is assembled by hand from services in the same scope, so it shares that
            // scope's settings, version store and backup service with other consumers.
            dependencies.AddScoped<IFileTree>(x =>
            {
                var settings = x.GetRequiredService<DriveApplicationSettings>();
                var converter = new WinFileTreeJsonConverter(
                    x.GetRequiredService<IDocumentVersionStore>(),
                    x.GetRequiredService<IBackupService>(),
                    x.GetRequiredService<IAccountRootProvider>());
                // TimeProvider.System gives the tree the real wall clock rather than an injected
                // one.
                return FileTreeFactory.Create(
                    settings,
                    converter,
                    TimeProvider.System,
                    x.GetRequiredService<TreeRebuildIdentityCapture>());
            });

            dependencies.AddScoped<INodeFactory, WinNodeFactory>();

            // Handler groups are added through helpers; their order has no effect because each
            // service type is registered only once.
            RegisterOpenOperationHandlers(dependencies);
            RegisterFileAccessHandlers(dependencies);
            RegisterFileTreeHandlers(dependencies);

            dependencies.AddScoped<HandlersFileReadWrite>();
            dependencies.AddScoped<HandlersTreeReadWrite>();
        }


        private static void RegisterSpecifications(IServiceCollection dependencies)
        {
            dependencies.AddScoped<DirectoryCanDeleteSpecification>();
            dependencies.AddScoped<CanRenameSpecification>();
            dependencies.AddScoped<DirectoryCanUpdateSpecification>();
            dependencies.AddScoped<DocumentAllowedExtensionSpecification>();
            dependencies.AddScoped<DocumentAllowedSizeSpecification>();
            dependencies.AddScoped<DirectoryCanContainDocumentsSpecification>();
            dependencies.AddScoped<DocumentCanDeleteSpecification>();
            dependencies.AddScoped<DocumentCanMoveSpecification>();
            dependencies.AddScoped<FileCanMoveSpecification>();
            dependencies.AddScoped<FileDeletePermissionSpecification>();
        }

        private static void RegisterOpenOperationHandlers(IServiceCollection dependencies)
        {
            dependencies.AddScoped<HandlerOpenFile>();
            dependencies.AddScoped<HandlerCleanup>();
        }

        private static void RegisterFileAccessHandlers(IServiceCollection dependencies)
        {
            // Scoped, so any handler in the same scope that requests IDiffStagingService gets the
            // same staging instance.
            dependencies.AddScoped<IDiffStagingService, DiffStagingService>();
            dependencies.AddScoped<HandlerReadDocument>();
            dependencies.AddScoped<HandlerWriteFile>();
            dependencies.AddScoped<HandlerGetFileInfo>();
            dependencies.AddScoped<HandlerVolumeInfo>();
            dependencies.AddScoped<HandlerFlush>();
            dependencies.AddScoped<HandlerLock>();
            dependencies.AddScoped<HandlerSetEndOfFile>();
        }

        private static void RegisterFileTreeHandlers(IServiceCollection dependencies)
        {
            dependencies.AddScoped<HandlerDeleteDocument>();
            dependencies.AddScoped<HandlerDeleteDirectory>();
            dependencies.AddScoped<HandlerMoveFile>();
            dependencies.AddScoped<HandlerListDirectory>();
            // The enumeration monitor is scoped alongside the listing handler, giving one instance
            // per scope.
            dependencies.AddScoped<IDriveEnumerationMonitor, DriveEnumerationMonitor>();
        }
    }
}
