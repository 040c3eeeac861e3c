using DokanNet;
using IxraRia.Analytics;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Drive.Win.Application.Utils;

namespace IxraRia.Drive.Win.Application;

public sealed partial class WinDriveService
{
    /// <summary>
    /// Mounts the drive. Runs on the mount task while <see cref="StartMountAsync"/> holds the mount state lock.
    /// A missing Dokan driver or a Dokan failure ends in a <see cref="DriveDriverErrorState"/>; nothing is thrown.
    /// </summary>
    private Task ExecuteMountAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!_dokanRuntimeProbe.IsDriverLibraryAvailable())
            {
                _driverLibraryMissing = true;
                _logger.Warn("The Dokan driver is not installed, the drive cannot be mounted.");
                DriveState = new DriveDriverErrorState(DriveDriverError.NotInstalled);
                ApplicationAnalytics.Service?.LogDriveState(IsMounted, "Dokan driver library missing");
                return Task.CompletedTask;
            }

            UpdateMountPoint(WinDriveUtils.GetAvailableDriveLetter(_config.MountPoint));
            cancellationToken.ThrowIfCancellationRequested();

            _winFileSystem = _winFileSystemFactory.Create();
            _dokanMount = _dokanMounter.Mount(_config, _winFileSystem);
            IsMounted = true;

            _logger.Info($"Drive mounted at {DrivePath}");
            ApplicationAnalytics.Service?.LogDriveState(IsMounted, string.Empty);
        }
        catch (OperationCanceledException)
        {
            _logger.Trace("Mount cancelled");
            DiscardFailedMount();
        }
        catch (DokanException exception)
        {
            TagDokanStatus(exception);
            _logger.Error(exception, "Dokan failed to mount the drive", exception.ErrorStatus);
            DiscardFailedMount();
            DriveState = new DriveDriverErrorState(MapDriverError(exception.ErrorStatus));
            ApplicationAnalytics.Service?.LogDriveState(IsMounted, "Mount failed: " + exception.ErrorStatus);
        }
        catch (DllNotFoundException exception)
        {
            _driverLibraryMissing = true;
            _logger.Error(exception, "The Dokan driver library could not be loaded");
            DiscardFailedMount();
            DriveState = new DriveDriverErrorState(DriveDriverError.NotInstalled);
            ApplicationAnalytics.Service?.LogDriveState(IsMounted, "Dokan driver library missing");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to mount the drive");
            DiscardFailedMount();
            DriveState = new DriveDriverErrorState(DriveDriverError.Unknown);
            ApplicationAnalytics.Service?.LogDriveState(IsMounted, "Mount failed: " + exception.Message);
        }

        return Task.CompletedTask;
    }

    private void DiscardFailedMount()
    {
        DisposeDokanMount();
        _winFileSystem?.Dispose();
        _winFileSystem = null;
    }
}
