namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Locates a cloud document or folder in the drive.
/// </summary>
public interface IDriveEntryInfoResolver
{
    Task<IDriveEntryInfo?> ResolveDocument(long accountId, long directoryId, long documentId);

    Task<IDriveEntryInfo?> ResolveDirectory(long accountId, long directoryId);
}
