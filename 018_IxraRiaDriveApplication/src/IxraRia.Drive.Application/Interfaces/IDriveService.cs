using IxraRia.Drive.Application.Services.Drive;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// The mounted drive: its state, where it is mounted, and mounting it.
/// </summary>
public interface IDriveService
{
    event EventHandler DriveStateChanged;
    DriveState DriveState { get; }
    bool IsMounted { get; }
    string DrivePath { get; }
    Task MountAsync();
    void Unmount();
}
