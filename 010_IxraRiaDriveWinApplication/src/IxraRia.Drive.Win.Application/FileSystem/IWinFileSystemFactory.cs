namespace IxraRia.Drive.Win.Application.FileSystem;

/// <summary>
/// Creates the file system that is mounted as the drive.
/// </summary>
public interface IWinFileSystemFactory
{
	WinFileSystem Create();
}
