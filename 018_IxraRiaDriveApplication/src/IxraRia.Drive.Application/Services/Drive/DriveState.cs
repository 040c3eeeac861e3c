namespace IxraRia.Drive.Application.Services.Drive;

/// <summary>
/// Drive state
/// </summary>
/// <remarks>
/// Constructor Drive state
/// </remarks>
public record DriveState(DriveConnectionState State)
{
	/// <summary>
	/// Gets the state
	/// </summary>
	public DriveConnectionState State { get; init; } = State;
}
