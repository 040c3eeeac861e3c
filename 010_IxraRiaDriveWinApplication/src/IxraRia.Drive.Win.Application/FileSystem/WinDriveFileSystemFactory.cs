/*
 * Keeps the services a Windows file system needs and passes them to a new WinFileSystem on each
 * Create call. The constructor stores its fourteen arguments exactly as given, and null arguments
 * are not rejected here. Every file system from one factory gets the same service objects, so any
 * state those services hold is shared by all of them. This includes the file tree, the handle
 * manager and the file locker.
 */
using IxraRia.Common.Diagnostics;
using IxraRia.Common.Diagnostics.Metrics;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Application.Services.Versions;
using IxraRia.Drive.Win.Application.FileSystem.Handlers;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.FileOpen;
using IxraRia.Drive.Win.Application.FileSystem.Handles;

namespace IxraRia.Drive.Win.Application.FileSystem;

public sealed class WinFileSystemFactory : IWinFileSystemFactory
{
    private readonly IFileTree _fileTree;
    private readonly FileLocker _fileLocker;
    private readonly INodeFactory _nodeFactory;
    private readonly IHandleManager _handleManager;
    private readonly IIncomeSyncService _incomeSyncService;
    private readonly IOutcomeSyncService _outcomeSyncService;
    private readonly HandlersFileReadWrite _handlersFileReadWrite;
    private readonly HandlersTreeReadWrite _handlersTreeReadWrite;
    private readonly HandlerOpenFile _handlerOpenFile;
    private readonly HandlerCleanup _handlerCleanup;
    private readonly IProcessInfoResolver _processInfoResolver;
    private readonly IOperationMetrics _operationMetrics;
    private readonly IVersionStoreMaintenanceService _versionStoreMaintenance;
    private readonly IDirectoryResyncScheduler _directoryResyncScheduler;

    public WinFileSystemFactory(
        IFileTree fileTree,
        FileLocker fileLocker,
        INodeFactory nodeFactory,
        IHandleManager handleManager,
        IIncomeSyncService incomeSyncService,
        IOutcomeSyncService outcomeSyncService,
        HandlersFileReadWrite handlersFileReadWrite,
        HandlersTreeReadWrite handlersTreeReadWrite,
        HandlerOpenFile handlerOpenFile,
        HandlerCleanup handlerCleanup,
        IProcessInfoResolver processInfoResolver,
        IOperationMetrics operationMetrics,
        IVersionStoreMaintenanceService versionStoreMaintenance,
        IDirectoryResyncScheduler directoryResyncScheduler)
    {
        // The order of these assignments has no effect. Only the argument order in Create has to
        // match what WinFileSystem expects.
        _versionStoreMaintenance = versionStoreMaintenance;
        _directoryResyncScheduler = directoryResyncScheduler;
        _fileTree = fileTree;
        _fileLocker = fileLocker;
        _nodeFactory = nodeFactory;
        _handleManager = handleManager;
        _incomeSyncService = incomeSyncService;
        _outcomeSyncService = outcomeSyncService;
        _handlersFileReadWrite = handlersFileReadWrite;
        _handlersTreeReadWrite = handlersTreeReadWrite;
        _handlerOpenFile = handlerOpenFile;
        _handlerCleanup = handlerCleanup;
        _processInfoResolver = processInfoResolver;
        _operationMetrics = operationMetrics;
    }

    /// <summary>
    /// Arguments are positional, so this order must follow the WinFileSystem constructor exactly.
    /// Swapping two parameters of the same type would compile but wire the wrong service.
    /// </summary>
    public WinFileSystem Create() => new(
        _fileTree,
        _fileLocker,
        _nodeFactory,
        _handleManager,
        _incomeSyncService,
        _outcomeSyncService,
        _handlersFileReadWrite,
        _handlersTreeReadWrite,
        _handlerOpenFile,
        _handlerCleanup,
        _processInfoResolver,
        _operationMetrics,
        _versionStoreMaintenance,
        _directoryResyncScheduler);
}
