/*
 * Opens a document, or reveals a document or directory location, by account and ids, and returns a
 * bool.
 */
namespace IxraRia.Presentation.Interfaces;

public interface IDriveExplorerService
{
    Task<bool> OpenDocument(long accountId, long parentDirectoryId, long documentId);
    Task<bool> OpenDocumentLocation(long accountId, long parentDirectoryId, long documentId);
    Task<bool> OpenDirectoryLocation(long accountId, long directoryId);
}
