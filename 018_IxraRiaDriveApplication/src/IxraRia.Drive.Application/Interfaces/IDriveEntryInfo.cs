namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Where a cloud entry stands in the drive.
/// </summary>
public interface IDriveEntryInfo
{
    string Path { get; }
    bool IsDirectory { get; }
}
