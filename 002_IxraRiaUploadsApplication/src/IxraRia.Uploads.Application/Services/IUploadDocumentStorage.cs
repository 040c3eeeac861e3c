/*
 * Reads account, directory and document entities asynchronously. A directory is looked up by its
 * account ID together with its directory ID.
 */
namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Storage for uploaded user document
/// </summary>
public interface IUploadDocumentStorage
{
    Task<Core.Domain.Entities.Account> GetAccount(long accountId);

    Task<Core.Domain.Entities.Directory> GetDirectory(long accountId, long directoryId);

    Task<Core.Domain.Entities.Document[]> GetDocumentsByIds(long[] documentIds);
}
