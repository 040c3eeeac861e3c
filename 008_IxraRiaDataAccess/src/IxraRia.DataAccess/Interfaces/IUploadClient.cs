namespace IxraRia.DataAccess.Interfaces;

/// <summary>
/// Two upload paths: UploadBlob in one call, or CreatePresignedBlob then UploadBlobDirect with the
/// same PresignedBlob. Progress is optional and may be null.
/// </summary>
public interface IUploadClient
{
    /// <summary>
    /// Uploads file to weaver: sends file to weaver,  waits for processing to complete and returns the result.
    /// </summary>
    Task<UploadBlobResult> UploadBlob(string blobContentPath, string fileName, IProgress<int> progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the string blob id, the same kind of id GetBlobStatus polls.
    /// </summary>
    Task DeleteBlob(string blobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Step 1 of two-step presigned upload: asks the server to create a blob record with a placeholder content ID
    /// and returns presigned URLs the caller uses to upload the file content directly to Netherite.
    /// </summary>
    Task<PresignedBlob> CreatePresignedBlob(
        string blobContentPath,
        string fileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Step 2 of two-step presigned upload: uploads the file directly to Netherite using the given presigned
    /// block URLs and then calls the server to commit the blob (makes it ready for use).
    /// </summary>
    Task UploadBlobDirect(
        PresignedBlob presignedBlob,
        string blobContentPath,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Polls the platform (via server proxy) for the processing status of a blob.
    /// </summary>
    Task<BlobStatusInfo> GetBlobStatus(string blobId, CancellationToken cancellationToken = default);
}
