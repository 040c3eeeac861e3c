using IxraRia.Drive.Application.Services.Sync.Income.ViewRefresh;

namespace IxraRia.Drive.Win.Application.FileSystem.Notifications;

/// <summary>
/// Announces drive view changes.
/// </summary>
public interface IDriveViewNotifier
{
	void Announce(IReadOnlyList<DriveViewChange> changes);
}
