namespace IxraRia.Drive.Application.Services.Drive;

/// <summary>
/// Drive driver error
/// </summary>
/// <remarks>
/// Constructor Drive driver error
/// </remarks>
public record DriveDriverErrorState(DriveDriverError Error) : DriveState(DriveConnectionState.Disconnected)
{
	/// <summary>
	/// Gets the error
	/// </summary>
	public DriveDriverError Error { get; init; } = Error;
}
