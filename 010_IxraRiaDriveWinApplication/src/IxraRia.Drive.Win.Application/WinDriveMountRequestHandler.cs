namespace IxraRia.Drive.Win.Application;

/// <summary>
/// Accepts requests to mount and unmount the drive.
/// </summary>
internal interface IWinDriveMountRequestHandler
{
	void RequestMount();
	void RequestUnmount();
}
