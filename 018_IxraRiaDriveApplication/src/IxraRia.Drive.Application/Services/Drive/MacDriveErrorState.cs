namespace IxraRia.Drive.Application.Services.Drive;

/// <summary>
/// Mac drive error
/// </summary>
/// <remarks>
/// Constructor Mac drive error
/// </remarks>
public record MacDriveErrorState(MacDriveError Error) : DriveState(DriveConnectionState.Disconnected)
{
	/// <summary>
	/// Gets the error
	/// </summary>
	public MacDriveError Error { get; init; } = Error;
}
