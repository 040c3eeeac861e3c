/*
 * Carries out the cloud side of sync. It checks reachability, makes directory and document calls
 * through the data-access clients and uploads content before documents are created or updated.
 * Uploads prefer a direct path when the DriveModernApi feature is enabled, and fall back to the
 * multipart upload client when that path yields no result or the feature flags cannot be read.
 * List lookups turn a null client answer into an empty list or a null result.
 * WaitForServerVerdictAsync polls a blob's status against two deadlines, growing its interval and
 * honouring rate limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Clients;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using Document = IxraRia.Core.Domain.Entities.Document;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.Storages
{
    /// <summary>
    /// Carries a fixed message only and has no fields.
    /// </summary>
    public sealed class UploadedContentRejectedException : Exception
    {
        public UploadedContentRejectedException()
            : base("The server refused the uploaded content.")
        {
        }
    }

    public partial class RemoteStorage : IRemoteStorage
    {
        /// <summary>
        /// Upper bound for reaching Completed or Failed, counted from the first poll that returns a
        /// status other than Unknown.
        /// </summary>
        private static readonly TimeSpan ServerVerdictTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Upper bound while every poll has returned Unknown or failed.
        /// </summary>
        private static readonly TimeSpan StorageConfirmationTimeout = TimeSpan.FromMinutes(3);

        private static readonly TimeSpan FirstStatusPollInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan MaxStatusPollInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Each interval is 1.5 times the last: 2, 3, 4.5, 6.75, 10.125, then capped at 15 seconds.
        /// </summary>
        private const double StatusPollBackoff = 1.5;

        /// <summary>
        /// Minimum pause after a rate-limited status read; a longer RetryAfter from the server
        /// wins.
        /// </summary>
        private static readonly TimeSpan RateLimitedStatusReadPause = TimeSpan.FromMinutes(1);

        private readonly INetworkStatusService _networkStatusService;
        private readonly IPingServiceClient _pingServiceClient;
        private readonly IDirectoryClient _directoryClient;
        private readonly IDocumentClient _documentClient;
        private readonly IUploadClient _uploadClient;
        private readonly IApplicationFeatureService _applicationFeatureService;
        private readonly TimeProvider _timeProvider;

        private readonly ILogger _logger = LogManager.GetLogger();

        public RemoteStorage(INetworkStatusService networkStatusService,
            IPingServiceClient pingServiceClient,
            IDirectoryClient directoryClient,
            IDocumentClient documentClient,
            IUploadClient uploadClient,
            IApplicationFeatureService applicationFeatureService,
            TimeProvider timeProvider)
        {
            _networkStatusService = networkStatusService;
            _pingServiceClient = pingServiceClient;
            _directoryClient = directoryClient;
            _documentClient = documentClient;
            _uploadClient = uploadClient;
            _applicationFeatureService = applicationFeatureService;
            _timeProvider = timeProvider;
        }

        public async Task<bool> IsAvailable(CancellationToken cancellationToken)
        {
            // Makes the caller resume asynchronously even when the network check below returns at
            // once.
            await Task.Yield();

            if (!_networkStatusService.IsConnected)
            {
                _logger.Trace("Network status: not connected.");
                return false;
            }

            try
            {
                await _pingServiceClient.Ping();
            }
            catch (RequestCancelledException e)
            {
                // Only an expired request counts as unavailable; a ping that throws any other
                // exception type propagates to the caller.
                if (e.Reason == RequestCancellationReason.ExpiredRequest)
                {
                    _logger.Trace("Ping service is not responding.");
                    return false;
                }

                // Other cancellation reasons, such as paused sessions or credential problems,
                // reach the caller instead of being treated as a plain outage.
                throw;
            }

            return true;
        }

        #region Directories

        /// <summary>
        /// A null answer from the client becomes an empty list, so callers can iterate without a
        /// check.
        /// </summary>
        public async Task<List<Directory>> GetDirectories(long accountId, long parentDirectoryId, bool ignoreCache)
        {
            return await _directoryClient.GetDirectories(accountId, parentDirectoryId, ignoreCache)
                   ?? new List<Directory>();
        }

        public Task<Directory> FindDirectory(long accountId, long directoryId, bool ignoreCache)
        {
            return _directoryClient.Get(accountId, directoryId, ignoreCache);
        }

        /// <summary>
        /// An exact match wins over a case-insensitive one. With "Docs" and "docs" listed, a search
        /// for "docs" returns "docs", and "DOCS" returns "Docs" because it is first in list order.
        /// </summary>
        public async Task<Directory> FindDirectory(long accountId, long parentDirectoryId, string directoryName,
            bool ignoreCache)
        {
            var cloudDirectories = await _directoryClient.GetDirectories(accountId, parentDirectoryId, ignoreCache);

            if (cloudDirectories == null)
            {
                return null;
            }

            return cloudDirectories.FirstOrDefault(d => d.Name == directoryName)
                   ?? cloudDirectories.FirstOrDefault(d =>
                       string.Equals(d.Name, directoryName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The client's null result is turned into a generic exception carrying the ids and the
        /// name.
        /// </summary>
        public async Task<Directory> CreateDirectory(long accountId, long parentDirectoryId, string newDirectoryName)
        {
            var createdDirectory = await _directoryClient.Create(accountId, parentDirectoryId, newDirectoryName);

            if (createdDirectory == null)
            {
                throw new Exception(
                    $"Failed to create directory. AccountId: {accountId}, ParentDirectoryId: {parentDirectoryId}, DirectoryName: {newDirectoryName}.");
            }

            return createdDirectory;
        }

        public Task DeleteDirectory(long accountId, long directoryId)
        {
            return _directoryClient.Delete(accountId, directoryId);
        }

        public Task<Directory> RenameDirectory(long accountId, long parentDirectoryId, long directoryId,
            string newDirectoryName)
        {
            return _directoryClient.Rename(accountId, parentDirectoryId, directoryId, newDirectoryName);
        }

        public Task<MoveDirectoryResult> MoveDirectory(long accountId, long directoryId, long targetAccountId,
            long targetParentDirectoryId)
        {
            return _directoryClient.Move(accountId, directoryId, targetAccountId, targetParentDirectoryId);
        }

        #endregion

        #region Documents

        /// <summary>
        /// ignoreCache chooses ForceUpdate, which bypasses the client's cache, over Auto.
        /// </summary>
        public Task<Document> FindDocument(long accountId, long parentDirectoryId, long documentId, bool ignoreCache)
        {
            return _documentClient.GetDocument
                (accountId, parentDirectoryId, documentId, ignoreCache
                    ? RequestOptions.ForceUpdate
                    : RequestOptions.Auto);
        }

        /// <summary>
        /// Unlike the directory lookup, the match is exact and case-sensitive only, with no
        /// fallback.
        /// </summary>
        public async Task<Document> FindDocument(long accountId, long parentDirectoryId, string documentName,
            bool ignoreCache)
        {
            var cloudDocuments = await _documentClient.GetDocuments(accountId, parentDirectoryId, ignoreCache);

            return cloudDocuments?.FirstOrDefault(x => x.Name == documentName);
        }

        public async Task<List<Document>> GetDocuments(long accountId, long parentDirectoryId, bool ignoreCache)
        {
            return await _documentClient.GetDocuments(accountId, parentDirectoryId, ignoreCache)
                   ?? new List<Document>();
        }

        /// <summary>
        /// Uploads the content before creating the document, so the create call refers to an
        /// existing blob id and passes on its e-signed flag.
        /// </summary>
        public async Task<Document> CreateDocument(long accountId, long parentDirectoryId, string newDocumentName,
            string originalPath, string newBlobPath, IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            var uploadBlobResult =
                await UploadBlobPreferringDirectUploadAsync(newBlobPath, newDocumentName, progress, cancellationToken);

            _logger.Trace($"Content uploaded. BlobId: {uploadBlobResult.BlobId}.");

            var args = new CreateDocumentArgs(
                accountId,
                parentDirectoryId,
                newDocumentName,
                uploadBlobResult.BlobId,
                uploadBlobResult.IsESigned);

            return await _documentClient.Create(args);
        }

        public async Task<Document> CreateDocumentFromBlobSignedId(long accountId, long parentDirectoryId,
            string newDocumentName, string blobSignedId)
        {
            _logger.Trace($"Creating document from existing blob signed id. BlobSignedId: {blobSignedId}.");

            // No upload happens here, so the e-signed flag is left unset as null.
            var args = new CreateDocumentArgs(accountId, parentDirectoryId, newDocumentName, blobSignedId, default(bool?));

            return await _documentClient.Create(args);
        }

        public async Task<Document> UpdateDocument(long accountId, long parentDirectoryId, long documentId,
            string newDocumentName, string newBlobPath, IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            _logger
                .Trace("Updating existing cloud document",
                    new object[]
                    {
                        accountId,
                        parentDirectoryId,
                        documentId,
                        (newDocumentName, newBlobPath)
                    });

            // When new content is given, only the blob is replaced. newDocumentName is then used
            // only as the upload file name, and the document is not renamed in this branch.
            if (newBlobPath != null)
            {
                var uploadBlobResult =
                    await UploadBlobPreferringDirectUploadAsync(newBlobPath, newDocumentName, progress, cancellationToken);

                _logger.Trace(
                    $"Content uploaded. BlobId: {uploadBlobResult.BlobId}.",
                    new object[]
                    {
                        accountId,
                        parentDirectoryId,
                        documentId
                    });

                var document = await _documentClient.UpdateBlob(accountId, parentDirectoryId, documentId,
                    uploadBlobResult.BlobId);

                return document;
            }

            // With no content path the update is a rename only.
            return await _documentClient.Rename(accountId, parentDirectoryId, documentId, newDocumentName);
        }

        public Task DeleteDocument(long accountId, long documentId)
        {
            return _documentClient.Delete(accountId, documentId);
        }

        public Task RestoreDocument(long accountId, long documentId)
        {
            return _documentClient.Restore(accountId, documentId);
        }

        public Task<Document> MoveDocument(long accountId, long documentId,
            long targetAccountId, long targetDirectoryId)
        {
            return _documentClient.Move(accountId, documentId, targetAccountId, targetDirectoryId);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Counts as transient: rate limiting, any status of 500 or higher, 408 request timeout,
        /// and an expired request. Every other failure is left to propagate from the poll.
        /// </summary>
        private static bool IsTransientStatusFailure(Exception exception) =>
            exception switch
            {
                RateLimitedException =>
                    true,
                ServerRequestException { StatusCode: >= System.Net.HttpStatusCode.InternalServerError or System.Net.HttpStatusCode.RequestTimeout } =>
                    true,
                RequestCancelledException { Reason: RequestCancellationReason.ExpiredRequest } =>
                    true,
                _ =>
                    false
            };

        /// <summary>
        /// Cancellation and these session or credential reasons cannot be resolved by retrying the
        /// same upload.
        /// </summary>
        private static bool EndsTheUpload(Exception exception) =>
            exception is OperationCanceledException
                or RequestCancelledException
                {
                    Reason: RequestCancellationReason.SessionPaused
                        or RequestCancellationReason.TokenIssues
                        or RequestCancellationReason.InvalidCredentials
                        or RequestCancellationReason.UserDeactivated
                        or RequestCancellationReason.ExpiredRequest
                };

        private async Task<UploadBlobResult> UploadBlobPreferringDirectUploadAsync(
            string blobContentPath,
            string fileName,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            // A failure to read the feature flags counts as disabled, so the multipart path is
            // used.
            if (await IsDirectUploadEnabledAsync())
            {
                var directUploadResult =
                    await UploadBlobViaDirectUploadAsync(blobContentPath, fileName, progress, cancellationToken);

                // A null direct-upload result is treated as "not handled" and falls through to the
                // multipart client.
                if (directUploadResult is not null)
                {
                    return directUploadResult;
                }
            }

            return await _uploadClient.UploadBlob(blobContentPath, fileName, progress, cancellationToken);
        }

        /// <summary>
        /// Waits for the feature service to initialize first; any exception from it yields false
        /// with a warning.
        /// </summary>
        private async Task<bool> IsDirectUploadEnabledAsync()
        {
            try
            {
                await _applicationFeatureService.EnsureInitialized();

                return _applicationFeatureService.IsFeatureEnabled(ApplicationFeatures.DriveModernApi);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Feature flags are unavailable, uploading via the multipart path");

                return false;
            }
        }

        /// <summary>
        /// Returns the last status read rather than throwing on timeout, so the caller must check
        /// for Completed. If every read fails transiently, it returns Unknown after three minutes.
        /// </summary>
        private async Task<BlobStatusInfo> WaitForServerVerdictAsync(string blobId,
            CancellationToken cancellationToken)
        {
            var waitDeadline = _timeProvider.GetUtcNow() + StorageConfirmationTimeout;

            var verdictDeadline = default(DateTimeOffset?);

            var pollInterval = FirstStatusPollInterval;
            // Starts as Unknown, so a transient failure on the first poll leaves a status the loop
            // can test.
            var lastStatus = new BlobStatusInfo { Status = BlobUploadStatus.Unknown };
            var pollFailures = 0;

            while (true)
            {
                var rateLimitedPause = default(TimeSpan?);

                try
                {
                    lastStatus = await _uploadClient.GetBlobStatus(blobId, cancellationToken);
                }
                catch (Exception ex) when (IsTransientStatusFailure(ex))
                {
                    // Example: RetryAfter of 30 seconds gives a one-minute pause, and 90 seconds
                    // gives 90 seconds.
                    if (ex is RateLimitedException rateLimited)
                    {
                        rateLimitedPause = rateLimited.RetryAfter > RateLimitedStatusReadPause
                            ? rateLimited.RetryAfter
                            : RateLimitedStatusReadPause;
                    }

                    // Only the first failure is logged as a warning; later ones go to debug with
                    // the running count.
                    if (pollFailures++ == 0)
                    {
                        _logger.Warn(ex, "Blob status could not be read; polling on", blobId);
                    }
                    else
                    {
                        _logger.Debug("Blob status could not be read; polling on",
                            blobId, pollFailures, ex.Message);
                    }
                }

                // After a transient failure lastStatus keeps the previous poll's value, so an
                // earlier terminal status is not lost.
                if (lastStatus.Status is BlobUploadStatus.Completed or BlobUploadStatus.Failed)
                {
                    return lastStatus;
                }

                var now = _timeProvider.GetUtcNow();

                if (lastStatus.Status != BlobUploadStatus.Unknown)
                {
                    // Set once, on the first non-Unknown status. From then on it replaces the
                    // three-minute limit, even if later polls fail.
                    verdictDeadline ??= now + ServerVerdictTimeout;
                }

                var deadline = verdictDeadline ?? waitDeadline;

                if (now >= deadline)
                {
                    return lastStatus;
                }

                var delay = rateLimitedPause ?? pollInterval;

                // The pause is cut to the time left, so the loop wakes at the deadline, reads once
                // more and then returns.
                if (delay > deadline - now)
                {
                    delay = deadline - now;
                }

                // Uses the injected TimeProvider, the same clock as the deadlines.
                await Task.Delay(delay, _timeProvider, cancellationToken);

                // The interval grows only once the server reports progress; while the status stays
                // Unknown it stays at two seconds.
                if (verdictDeadline is not null)
                {
                    pollInterval = TimeSpan.FromTicks(Math.Min(
                        (long)(pollInterval.Ticks * StatusPollBackoff),
                        MaxStatusPollInterval.Ticks));
                }
            }
        }

        #endregion
    }
}
