namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Actions on cloud entries of the drive taken from outside the drive (the uploads history).
/// </summary>
public interface IDriveEntryActionsService
{
    Task<DriveEntryDeleteResult> DeleteDocument(long accountId, long directoryId, long documentId);

    Task<IReadOnlyDictionary<long, DriveEntryDeleteResult>> DeleteDocumentsAsync(
        long accountId, IReadOnlyCollection<long> documentIds);
}
