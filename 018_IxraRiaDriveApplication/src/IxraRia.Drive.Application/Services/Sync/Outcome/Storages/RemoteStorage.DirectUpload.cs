using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.Storages
{
    public partial class RemoteStorage
    {
        /// <summary>
        /// Uploads the blob straight to the storage through the presigned URL the server hands out, then waits for
        /// the server's verdict on it. Returns <c>null</c> when the direct path did not get the blob to the server,
        /// so the caller uploads through the multipart path instead.
        /// </summary>
        /// <exception cref="UploadedContentRejectedException">The server refused the uploaded content.</exception>
        private async Task<UploadBlobResult?> UploadBlobViaDirectUploadAsync(
            string blobContentPath,
            string fileName,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            PresignedBlob presignedBlob;

            try
            {
                presignedBlob = await _uploadClient.CreatePresignedBlob(blobContentPath, fileName, cancellationToken);
                await _uploadClient.UploadBlobDirect(presignedBlob, blobContentPath, progress, cancellationToken);
            }
            catch (Exception ex) when (!EndsTheUpload(ex))
            {
                _logger.Warn(ex, "Direct upload failed, uploading via the multipart path", fileName);

                return null;
            }

            var verdict = await WaitForServerVerdictAsync(presignedBlob.BlobId, cancellationToken);

            switch (verdict.Status)
            {
                case BlobUploadStatus.Completed:
                    return new UploadBlobResult(presignedBlob.BlobId, isBlobESigned: false);

                case BlobUploadStatus.Failed:
                    _logger.Warn("The server refused the directly uploaded blob", fileName, presignedBlob.BlobId,
                        verdict.RawStatus);
                    throw new UploadedContentRejectedException();

                default:
                    _logger.Warn("The server gave no verdict on the directly uploaded blob, uploading via the multipart path",
                        fileName, presignedBlob.BlobId, verdict.Status);

                    return null;
            }
        }
    }
}
