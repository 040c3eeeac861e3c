using DokanNet;

namespace IxraRia.Drive.Win.Application;

/// <summary>
/// Mounts the Dokan drive with the given file system.
/// </summary>
internal interface IDokanMounter
{
	IDisposable Mount(WinDriveConfig config, IDokanOperations fileSystem);
}
