namespace IxraRia.Drive.Application.Services.Drive;

/// <summary>
/// Drive connected
/// </summary>
/// <remarks>
/// Constructor Drive connected
/// </remarks>
public record DriveConnectedState(DriveSyncState SyncState = DriveSyncState.Synced) : DriveState(DriveConnectionState.Connected)
{
	/// <summary>
	/// Gets the sync state
	/// </summary>
	public DriveSyncState SyncState { get; init; } = SyncState;

	/// <summary>
	/// Gets or sets the sync error
	/// </summary>
	public string SyncError { get; set; } = null;
}
