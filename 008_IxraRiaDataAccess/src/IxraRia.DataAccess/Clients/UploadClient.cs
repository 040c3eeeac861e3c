/*
 * Handles blob uploads through the API wrapper in two flows. UploadBlob sends the file content in
 * one server call and returns the blob's signed id and e-signed flag. In the direct flow,
 * CreatePresignedBlob first computes the content type, byte size and an MD5 checksum locally and
 * gets back an upload URL and headers. UploadBlobDirect then sends the file to that URL, and
 * GetBlobStatus reads the blob's server status. DeleteBlob removes a blob by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxraRia.Common.Extensions;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Clients
{
    internal class UploadClient : ClientBase, IUploadClient
    {
        public UploadClient(
            IConnectionInfo connectionState,
            IApiCallWrapper apiCallWrapper)
            : base(connectionState, apiCallWrapper)
        { }

        public async Task<UploadBlobResult> UploadBlob(string blobContentPath, string fileName, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        {
            blobContentPath.ThrowIfArgumentNull(nameof(blobContentPath));
            fileName.ThrowIfArgumentNull(nameof(fileName));
            var response = await ApiCallWrapper.ExecuteApiCall(
                x => x.UploadBlob(blobContentPath, fileName, null, progress, cancellationToken), authRequired: true);

            // Blob is asserted non-null. A missing Metadata or IsESigned value counts as not
            // e-signed.
            return new UploadBlobResult(
                response.Blob!.SignedId,
                response.Blob.Metadata?.IsESigned ?? false);
        }

        public async Task DeleteBlob(string blobId, CancellationToken cancellationToken = default)
        {
            await ApiCallWrapper.ExecuteApiCall(
                x => x.DeleteBlob(blobId, cancellationToken), authRequired: true);
        }

        public async Task<PresignedBlob> CreatePresignedBlob(string blobContentPath, string fileName, CancellationToken cancellationToken = default)
        {
            blobContentPath.ThrowIfArgumentNull(nameof(blobContentPath));
            fileName.ThrowIfArgumentNull(nameof(fileName));

            var contentType = IxraRia.DataAccess.Api.MimeTypes.ResolveByFileName(fileName);
            // Size and checksum describe the file as it is now. UploadBlobDirect reads the path
            // again later, so the file is expected to stay unchanged in between.
            var byteSize = new FileInfo(blobContentPath).Length;
            var checksumBase64 = await ComputeMd5Base64(blobContentPath, cancellationToken);

            var response = await ApiCallWrapper.ExecuteApiCall(
                x => x.CreateBlobV3(fileName, contentType, checksumBase64, byteSize, cancellationToken), authRequired: true);

            return new PresignedBlob
            {
                BlobId = response.Blob.SignedId,
                Status = ConvertBlobStatus(response.Blob.Status),
                DirectUploadUrl = response.Blob.DirectUpload.Url,
                DirectUploadHeaders = ParseDirectUploadHeaders(response.Blob.DirectUpload.Headers),
            };
        }

        /// <summary>
        /// Only the presigned URL and headers are used here; the blob id is not sent.
        /// </summary>
        public async Task UploadBlobDirect(PresignedBlob presignedBlob, string blobContentPath, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        {
            presignedBlob.ThrowIfArgumentNull(nameof(presignedBlob));
            blobContentPath.ThrowIfArgumentNull(nameof(blobContentPath));

            await ApiCallWrapper.ExecuteApiCall(
                x => x.UploadBlobDirect(presignedBlob.DirectUploadUrl, presignedBlob.DirectUploadHeaders, blobContentPath, progress, cancellationToken), authRequired: true);
        }

        public async Task<BlobStatusInfo> GetBlobStatus(string blobId, CancellationToken cancellationToken = default)
        {
            blobId.ThrowIfArgumentNull(nameof(blobId));

            var response = await ApiCallWrapper.ExecuteApiCall(
                x => x.GetBlobV3(blobId, cancellationToken), authRequired: true);

            // RawStatus keeps the server's string, so a status mapped to Unknown still shows its
            // original text.
            return new BlobStatusInfo
            {
                Status = ConvertBlobStatus(response.Blob.Status),
                RawStatus = response.Blob.Status,
                DownloadPath = response.Blob.DownloadPath,
                PreviewPath = response.Blob.PreviewPath,
            };
        }

        /// <summary>
        /// Matching is exact and case-sensitive. A null status becomes NotTracked, and any unlisted
        /// string, such as "Uploaded" with a capital letter, becomes Unknown.
        /// </summary>
        private static BlobUploadStatus ConvertBlobStatus(string status) => status switch
        {
            null => BlobUploadStatus.NotTracked,
            "uploading" => BlobUploadStatus.Uploading,
            "uploaded" => BlobUploadStatus.Uploaded,
            "scanned" => BlobUploadStatus.Scanned,
            "processed" => BlobUploadStatus.Processed,
            "completed" => BlobUploadStatus.Completed,
            "failed" => BlobUploadStatus.Failed,
            _ => BlobUploadStatus.Unknown,
        };

        /// <summary>
        /// The headers arrive as a string holding a JSON object; for example,
        /// "{\"Content-Type\":\"text/plain\"}" yields one entry. A JSON null deserializes to null,
        /// which triggers the InvalidOperationException below.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ParseDirectUploadHeaders(string headersJson)
        {
            var parsed = JsonConvert.DeserializeObject<Dictionary<string, string>>(headersJson);
            return parsed ?? throw new InvalidOperationException("direct_upload.headers is not a JSON-encoded object.");
        }

        private static async Task<string> ComputeMd5Base64(string filePath, CancellationToken cancellationToken)
        {
            // FileShare.Read | FileShare.Delete lets other readers open the file, and lets it be
            // deleted or renamed while it is being hashed.
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            using var md5 = MD5.Create();
            var hash = await md5.ComputeHashAsync(stream, cancellationToken);
            // The 16-byte MD5 hash becomes a 24-character Base64 string, which is the form passed
            // as the checksum to CreateBlobV3.
            return Convert.ToBase64String(hash);
        }
    }
}
