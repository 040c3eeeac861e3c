/*
 * Downloads from storage in two steps: ResolveStorageUrl turns a server download path into a
 * storage Uri, which DownloadRange or DownloadContent then uses. Each method checks its reference
 * arguments for null before calling, and passes its cancellation token into the API method through
 * the wrapper with authRequired true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Common.Extensions;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Clients
{
    internal class StorageDownloadClient : ClientBase, IStorageDownloadClient
    {
        public StorageDownloadClient(
            IConnectionInfo connectionState,
            IApiCallWrapper apiCallWrapper)
            : base(connectionState, apiCallWrapper)
        { }

        public async Task<Uri> ResolveStorageUrl(
            string downloadPath,
            CancellationToken cancellationToken = default)
        {
            downloadPath.ThrowIfArgumentNull(nameof(downloadPath));
            return await ApiCallWrapper.ExecuteApiCall(
                x => x.ResolveStorageUrl(downloadPath, cancellationToken), authRequired: true);
        }

        /// <summary>
        /// rangeFrom and rangeTo are neither checked nor ordered here. They reach
        /// DownloadStorageRange unchanged, and the requested bytes come back as a single in-memory
        /// array.
        /// </summary>
        public async Task<byte[]> DownloadRange(
            Uri storageUrl,
            long rangeFrom,
            long rangeTo,
            CancellationToken cancellationToken = default)
        {
            storageUrl.ThrowIfArgumentNull(nameof(storageUrl));
            return await ApiCallWrapper.ExecuteApiCall(
                x => x.DownloadStorageRange(storageUrl, rangeFrom, rangeTo, cancellationToken), authRequired: true);
        }

        /// <summary>
        /// Unlike DownloadRange, this writes the content to destinationPath instead of returning
        /// the bytes.
        /// </summary>
        public async Task DownloadContent(
            Uri storageUrl,
            string destinationPath,
            CancellationToken cancellationToken = default)
        {
            storageUrl.ThrowIfArgumentNull(nameof(storageUrl));
            destinationPath.ThrowIfArgumentNull(nameof(destinationPath));
            await ApiCallWrapper.ExecuteApiCall(
                x => x.DownloadStorageContent(storageUrl, destinationPath, cancellationToken), authRequired: true);
        }
    }
}
