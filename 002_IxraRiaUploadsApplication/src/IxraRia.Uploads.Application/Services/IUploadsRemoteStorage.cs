using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Storage for actual uploaded files
/// </summary>
public interface IUploadsRemoteStorage
{
    /// <summary>
    /// Uploads file as a plain binary blob.
    /// </summary>
    /// <param name="blobContentPath">Path to the temporary file containing the raw bytes to upload; the bytes are streamed off disk, never held in memory in full.</param>
    Task<UploadBlobResult> UploadBlob(string blobContentPath, string fileName,
        IProgress<int> progress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates document with attachment
    /// </summary>
    Task<Document> CreateDocument(long accountId, long directoryId,
        string documentName, string blobId, bool isESigned);
}
