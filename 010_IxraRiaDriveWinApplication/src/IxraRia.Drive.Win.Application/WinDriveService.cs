/*
 * Mounts and unmounts the Dokan drive as the app's login and pause state change, and publishes a
 * DriveState that also reflects sync activity. A single-permit semaphore guards the mount state,
 * and the private setters check that it is taken. StartMountAsync takes the permit and hands it to
 * a background mount whose continuation releases it, so the lock covers the whole attempt. Unmount
 * cancels that attempt, waits for the permit, then disposes the mount and the file system and
 * reports Disconnected. State events reach mounting through a request handler, by default one that
 * calls back into this class.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DokanNet;
using IxraRia.Analytics;
using IxraRia.Application.ApplicationState;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Common.Observable;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Drive.Win.Application.FileSystem;
using IxraRia.Drive.Win.Application.FileSystem.Notifications;
using IxraRia.Drive.Win.Application.Utils;

namespace IxraRia.Drive.Win.Application;

public sealed partial class WinDriveService : IDriveService, IDisposable
{
    private readonly ILogger _logger = LogManager.GetLogger();

    private readonly WinDriveConfig _config;
    private readonly IAppStateProvider _appStateProvider;
    private readonly ISyncActivityMonitor _syncActivityMonitor;
    private readonly IWinFileSystemFactory _winFileSystemFactory;
    private readonly IWinDriveMountRequestHandler _mountRequestHandler;
    private readonly IDokanMounter _dokanMounter;
    private readonly IDokanRuntimeProbe _dokanRuntimeProbe;
    private WinFileSystem? _winFileSystem;
    private IDisposable? _dokanMount;

    /// <summary>
    /// Held for the whole of a mount attempt and during every state change. A second mount or
    /// unmount blocks on Wait until the permit is released.
    /// </summary>
    private readonly SemaphoreSlim _mountStateLock = new(1, 1);
    private Task? _mountTask;
    private CancellationTokenSource? _mountTaskCts;

    private bool _isMounted;
    private DriveState _driveState;
    private string? _drivePath;
    private readonly DirectoryViewRefreshHandler? _viewRefreshHandler;
    /// <summary>
    /// Read without the lock by EnsureMounted on event threads. While true, automatic mounts are
    /// skipped, and only MountAsync clears it.
    /// </summary>
    private volatile bool _driverLibraryMissing;
    /// <summary>
    /// 0 means no sync-state publication is pending and 1 means one is queued. It is changed only
    /// through Interlocked.
    /// </summary>
    private int _syncStatePublishScheduled;
    /// <summary>
    /// Key under which TagDokanStatus stores the Dokan status name in an exception's Data.
    /// </summary>
    private const string DokanStatusSentryTag = "sentry:tag:dokan_status";

    /// <summary>
    /// Passes a null request handler, so the internal constructor creates the default handler bound
    /// to this instance. The view refresh handler is kept only so Dispose can release it.
    /// </summary>
    public WinDriveService(
        WinDriveConfig config,
        IAppStateProvider appStateProvider,
        IWinFileSystemFactory winFileSystemFactory,
        ISyncActivityMonitor syncActivityMonitor,
        DokanVolumeBinding volumeBinding,
        DirectoryViewRefreshHandler viewRefreshHandler)
        : this(config, appStateProvider, winFileSystemFactory, syncActivityMonitor, mountRequestHandler: null,
            new DokanMounter(volumeBinding))
    {
        _viewRefreshHandler = viewRefreshHandler;
    }

    /// <summary>
    /// Subscribes to both monitors and then checks the current app state. If the app is logged in
    /// and not paused, a mount request is issued while the constructor is still running; the
    /// default handler starts it on a background task.
    /// </summary>
    internal WinDriveService(
        WinDriveConfig config,
        IAppStateProvider appStateProvider,
        IWinFileSystemFactory winFileSystemFactory,
        ISyncActivityMonitor syncActivityMonitor,
        IWinDriveMountRequestHandler? mountRequestHandler,
        IDokanMounter? dokanMounter = null,
        IDokanRuntimeProbe? dokanRuntimeProbe = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _appStateProvider = appStateProvider;
        _syncActivityMonitor = syncActivityMonitor;
        _winFileSystemFactory = winFileSystemFactory;
        _mountRequestHandler = mountRequestHandler ?? new WinDriveMountRequestHandler(this);
        _dokanMounter = dokanMounter ?? new DokanMounter(new DokanVolumeBinding());
        _dokanRuntimeProbe = dokanRuntimeProbe ?? new DokanRuntimeProbe();
        _drivePath = _config.MountPoint;
        _driveState = new DriveState(DriveConnectionState.Disconnected);
        _isMounted = false;

        // React to app connectivity changes.
        _appStateProvider.StateChanged += OnAppStateProviderStateChanged;
        _syncActivityMonitor.StateChanged += OnSyncActivityStateChanged;

        _logger.Trace($"Initialized with config: {_config}");

        var currentState = _appStateProvider.CurrentState;
        EnsureMounted(currentState.AuthInfo.State, currentState.Lifecycle);
    }

    public event EventHandler? DriveStateChanged;

    public string? DrivePath
    {
        get => _drivePath;
        private set
        {
            EnsureMountStateLocked();
            _drivePath = value;
        }
    }

    public DriveState DriveState
    {
        get
        {
            if (_driveState == null)
            {
                throw new InvalidOperationException("DriveState is not initialized");
            }

            return _driveState;
        }
        private set
        {
            // Requires the lock. DriveStateChanged is raised only when == reports a different
            // value, so repeated identical states publish nothing.
            EnsureMountStateLocked();
            if (_driveState == value)
                return;

            _logger.Trace($"State changing from {_driveState} to {value}");
            _driveState = value;
            OnDriveStateChanged();
        }
    }

    public bool IsMounted
    {
        get => _isMounted;
        private set
        {
            EnsureMountStateLocked();
            if (_isMounted == value)
                return;

            _logger.Trace($"Mount status changing from {_isMounted} to {value}");
            _isMounted = value;

            // Automatically update DriveState when _isMounted changes.
            DriveState = value
                ? ComposeConnectedState()
                : new DriveState(DriveConnectionState.Disconnected);
        }
    }

    public Task MountAsync()
    {
        // User-initiated, so it clears the missing-library flag. The returned task is the
        // continuation, which logs a failed mount rather than rethrowing it.
        return StartMountAsync(clearDriverLibraryVerdict: true);
    }

    public void Unmount()
    {
        // Cancels before taking the lock. A running mount holds the permit until it finishes, so
        // waiting first would block for the whole mount.
        _mountTaskCts?.Cancel();

        _logger.Trace("Unmount requested...");
        _mountStateLock.Wait();
        try
        {
            // Ensure the mount task has completed/cancelled
            if (_mountTask != null)
            {
                // The permit is only obtainable after the mount continuation has released it, so
                // this wait is normally short; 5 s bounds it. If Wait throws an
                // AggregateException, HandleUnmountException deals with it.
                var timeout = TimeSpan.FromSeconds(5);
                _logger.Trace("Waiting for mount task to complete ...");
                if (!_mountTask.Wait(timeout))
                {
                    _logger.Warn($"Mount task failed to complete for {timeout}.");
                }
            }

            // Force unmount if still mounted
            DisposeDokanMount();

            IsMounted = false;
            // Setting IsMounted to false already publishes Disconnected when the drive was
            // mounted. This line also covers a drive that was not mounted.
            DriveState = new DriveState(DriveConnectionState.Disconnected);
            _logger.Info("Drive unmounted successfully");
        }
        catch (AggregateException ae)
        {
            // Cancellations are swallowed. Any other inner exception is logged and rethrown by
            // Handle, while the finally still cleans up and releases the lock.
            HandleUnmountException(ae);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Exception during unmount.");
            DriveState = new DriveState(DriveConnectionState.Disconnected);
            ApplicationAnalytics.Service?.LogDriveState(IsMounted, "Unmount failed:" + ex.Message);
        }
        finally
        {
            try
            {
                // The nested finally releases the permit even if Cleanup throws.
                Cleanup();
            }
            finally
            {
                _mountStateLock.Release();
            }
        }
    }

    private static DriveDriverError MapDriverError(DokanStatus status)
    {
        // Example: DriverInstallError maps to NotInstalled. Any status not listed maps to Unknown.
        var driverError = status switch
        {
            DokanStatus.VersionError => DriveDriverError.VersionMismatch,
            DokanStatus.StartError => DriveDriverError.StartFailed,
            DokanStatus.DriverInstallError => DriveDriverError.NotInstalled,
            _ => DriveDriverError.Unknown
        };

        return driverError;
    }

    private static void TagDokanStatus(DokanException exception)
    {
        exception.Data[DokanStatusSentryTag] = exception.ErrorStatus.ToString();
    }

    private void DisposeDokanMount()
    {
        EnsureMountStateLocked();

        _dokanMount?.Dispose();
        _dokanMount = null;
    }

    /// <summary>
    /// An auth change to LoggedOut or LoggedIn acts and returns, so a lifecycle change in the same
    /// event is not examined. Other lifecycle moves, such as Running to Paused, unmount. Only
    /// Paused to Running remounts; every other transition is ignored.
    /// </summary>
    private void OnAppStateProviderStateChanged(object? sender, AppStateChangedEventArgs eventArgs)
    {
        var oldAuthState = eventArgs.OldState.AuthInfo.State;
        var newAuthState = eventArgs.NewState.AuthInfo.State;
        var oldLifecycle = eventArgs.OldState.Lifecycle;
        var newLifecycle = eventArgs.NewState.Lifecycle;

        if (oldAuthState != newAuthState)
        {
            if (newAuthState is AuthState.LoggedOut)
            {
                EnsureUnmounted();
                return;
            }

            if (newAuthState is AuthState.LoggedIn)
            {
                EnsureMounted(newAuthState, newLifecycle);
                return;
            }
        }

        if (oldLifecycle != newLifecycle)
        {
            if (newLifecycle is AppLifecycleState.Paused)
            {
                _logger.Debug("Session paused. Unmounting drive.");
                EnsureUnmounted();
            }
            else if (oldLifecycle is AppLifecycleState.Paused &&
                     newLifecycle is AppLifecycleState.Running)
            {
                _logger.Debug("Session resumed. Remounting drive.");
                EnsureMounted(newAuthState, newLifecycle);
            }
        }
    }

    public void Dispose()
    {
        // Unsubscribing before Unmount stops a late event from starting a new mount while tearing
        // down.
        _appStateProvider.StateChanged -= OnAppStateProviderStateChanged;
        _syncActivityMonitor.StateChanged -= OnSyncActivityStateChanged;
        Unmount();
        _viewRefreshHandler?.Dispose();
    }

    /// <summary>
    /// Only the caller that flips the flag from 0 to 1 schedules work. Later changes are absorbed
    /// until PublishSyncState resets it, so any number of worker threads produce at most one
    /// pending publication.
    /// </summary>
    private void OnSyncActivityStateChanged(ISyncActivityMonitor monitor)
    {
        // Coalescing makes monitor publication independent from the number of worker threads.
        // The off-thread hop also prevents external subscribers from entering our lock.
        if (Interlocked.CompareExchange(ref _syncStatePublishScheduled, 1, 0) != 0)
            return;

        Task.Run(PublishSyncState);
    }

    private void PublishSyncState()
    {
        try
        {
            _mountStateLock.Wait();
            try
            {
                // Reset after taking the lock but before IsSyncing is read. A change arriving
                // later schedules a fresh publication instead of being lost.
                Interlocked.Exchange(ref _syncStatePublishScheduled, 0);
                if (IsMounted)
                    DriveState = ComposeConnectedState();
            }
            finally
            {
                _mountStateLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Sync state publication failed");
        }
    }

    private DriveConnectedState ComposeConnectedState()
    {
        return new DriveConnectedState(_syncActivityMonitor.IsSyncing
            ? DriveSyncState.SyncInProgress
            : DriveSyncState.Synced);
    }

    /// <summary>
    /// Reads IsMounted without the lock. It does nothing unless the app is logged in, not paused
    /// and not yet mounted.
    /// </summary>
    private void EnsureMounted(AuthState authState, AppLifecycleState lifecycle)
    {
        if (authState != AuthState.LoggedIn || lifecycle == AppLifecycleState.Paused || IsMounted)
            return;

        // A verified DllNotFoundException is authoritative.
        if (_driverLibraryMissing)
        {
            _logger.Debug("Automatic mount skipped: the Dokan driver library is missing.");
            return;
        }

        // The default handler calls StartMountAsync with clearDriverLibraryVerdict false and
        // discards its task, so automatic mounts keep the missing-library verdict.
        _mountRequestHandler.RequestMount();
    }

    private void EnsureUnmounted()
    {
        // Does nothing while IsMounted is false, including during a mount that has not yet marked
        // the drive mounted.
        if (!IsMounted) return;

        _mountRequestHandler.RequestUnmount();
    }

    private Task StartMountAsync(bool clearDriverLibraryVerdict)
    {
        // Blocks the calling thread until any earlier mount or unmount releases the permit.
        _mountStateLock.Wait();
        if (IsMounted)
        {
            _logger.Warn("Mount attempted while already mounted");
            _mountStateLock.Release();
            return Task.CompletedTask;
        }

        if (clearDriverLibraryVerdict)
        {
            // A user-requested mount is the explicit retry path for a previously missing runtime.
            // The old verdict must never prevent recovery after the required driver has been installed.
            _driverLibraryMissing = false;
        }

        try
        {
            _logger.Trace("Mount requested...");
            _mountTaskCts = new CancellationTokenSource();
            // Release only after background mount code finishes
            _mountTask = Task.Run(() => ExecuteMountAsync(_mountTaskCts.Token)).ContinueWith(x =>
            {
                _mountStateLock.Release(); // Release inside ContinueWith ensures it happens after execution completes
                if (x.IsFaulted)
                {
                    _logger.Error(x.Exception!, "Mount task failed");
                }
                else
                {
                    _logger.Trace("Mount task completed.");
                }
            });

            _logger.Trace("Mount task started.");
            return _mountTask;
        }
        catch (Exception ex)
        {
            // A synchronous failure means no continuation will run, so cleanup and release happen
            // here instead.
            _logger.Error(ex, "Critical error during mount initialization.");
            Cleanup();
            _mountStateLock.Release();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Requires the lock, since DisposeDokanMount checks it. Disposes the token source first, then
    /// the Dokan mount, then the file system.
    /// </summary>
    private void Cleanup()
    {
        _mountTaskCts?.Dispose();
        _mountTaskCts = null;
        _mountTask = null;

        DisposeDokanMount();
        _winFileSystem?.Dispose();
        _winFileSystem = null;
    }

    private void HandleUnmountException(AggregateException ae)
    {
        ae.Handle(ex =>
        {
            if (ex is OperationCanceledException)
            {
                _logger.Trace("Unmount operation canceled as expected");
                return true; // Suppress cancellation exceptions
            }

            _logger.Error(ex, "Unexpected exception during unmount.");
            DriveState = new DriveState(DriveConnectionState.Disconnected);
            ApplicationAnalytics.Service?.LogDriveState(IsMounted, "Unmount failed:" + ex.Message);
            return false; // Rethrow unexpected exceptions
        });
    }

    private void UnmountDokanDrive()
    {
        try
        {
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error removing mount point.");
        }
    }

    /// <summary>
    /// No-op when the point matches the saved one, ignoring case. Otherwise it updates DrivePath
    /// (which needs the lock) and persists the config.
    /// </summary>
    private void UpdateMountPoint(string mountPoint)
    {
        if (string.Equals(mountPoint, _config.MountPoint, StringComparison.OrdinalIgnoreCase))
            return;

        DrivePath = mountPoint;
        _config.MountPoint = mountPoint;
        _config.Save();
        _logger.Trace($"Mount point updated to {_config.MountPoint}");
    }

    private void OnDriveStateChanged()
    {
        _logger.Trace("Notifying state change listeners");
        // Raised synchronously on the thread that changed the state, with the lock held.
        DriveStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureMountStateLocked()
    {
        // Only checks that the permit is taken; SemaphoreSlim has no owning thread, so any holder
        // passes.
        if (_mountStateLock.CurrentCount > 0)
        {
            throw new InvalidOperationException("Mount state is not locked.");
        }
    }

    /// <summary>
    /// Default bridge from state events back into this service. RequestMount fires and forgets the
    /// mount task, and RequestUnmount blocks until Unmount returns.
    /// </summary>
    private sealed class WinDriveMountRequestHandler : IWinDriveMountRequestHandler
    {
        private readonly WinDriveService _winDriveService;

        public WinDriveMountRequestHandler(WinDriveService winDriveService)
        {
            _winDriveService = winDriveService;
        }

        public void RequestMount()
        {
            _winDriveService.StartMountAsync(clearDriverLibraryVerdict: false);
        }

        public void RequestUnmount()
        {
            _winDriveService.Unmount();
        }
    }
}
