using System.Net.Http;
using IxraRia.Analytics;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Services.Uploads;
using IxraRia.Printer.External.Shared;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Runs one upload: waits for its source, validates the file, uploads the blob and creates the document,
/// reporting every step to the upload history. A failure completes the job with its error code.
/// </summary>
public sealed class UploadJobRunner : IUploadJobRunner
{
    private readonly IUploadsRemoteStorage _remoteStorage;
    private readonly IUploadHistoryService _uploadHistoryService;
    private readonly UploadValidationService _validationService;
    private readonly IUserSettingsService _userSettingsService;
    private readonly IClientNotificationQueue _clientNotificationQueue;
    private readonly ILogger _logger = LogManager.GetLogger();

    public UploadJobRunner(
        IUploadsRemoteStorage remoteStorage,
        IUploadHistoryService uploadHistoryService,
        UploadValidationService validationService,
        IUserSettingsService userSettingsService,
        IClientNotificationQueue clientNotificationQueue)
    {
        _remoteStorage = remoteStorage;
        _uploadHistoryService = uploadHistoryService;
        _validationService = validationService;
        _userSettingsService = userSettingsService;
        _clientNotificationQueue = clientNotificationQueue;
    }

    public async Task Run(UploadJob job, CancellationToken cancellationToken = default)
    {
        job.Start();
        _uploadHistoryService.UpdateJob(job);

        try
        {
            if (!await job.Source.WaitReady(PrintingTimeouts.PrintedDocumentPreparation, cancellationToken).ConfigureAwait(false))
            {
                var failureCode = (job.Source as PrintedDocument)?.FailureCode ?? UploadErrorCodes.UnknownPreparingFailure;
                Fail(job, failureCode, isValidationError: false, exception: null);
                return;
            }

            var contentPath = job.Source.TempPath ?? job.Source.OriginalPath;
            if (!_validationService.ValidateFile(contentPath, Path.GetFileName(job.Source.OriginalPath), out var errorCode))
            {
                Fail(job, errorCode, isValidationError: errorCode != UploadErrorCodes.FileNotFound, exception: null);
                return;
            }

            var blob = await _remoteStorage.UploadBlob(contentPath, job.FinalName, new JobProgress(job), cancellationToken)
                .ConfigureAwait(false);
            job.SetBlobId(blob.BlobId);
            job.SetStatus(UploadJobStatus.CreatingDocument);
            _uploadHistoryService.UpdateJob(job);

            cancellationToken.ThrowIfCancellationRequested();
            var document = await _remoteStorage.CreateDocument(job.AccountId, job.Directory.Id, job.FinalName, blob.BlobId, blob.IsESigned)
                .ConfigureAwait(false);

            job.UpdateProgress(100);
            job.CompleteWithSuccess(document);
            _uploadHistoryService.UpdateJob(job);
            job.Source.Cleanup();

            _logger.Info("Upload finished", job.Id, document.Id);
            LogUploadAction(job, isSuccess: true, document.Id);

            // "Notify clients about new uploads": the client is told about the new document with the next batch.
            if (_userSettingsService.GetUserPreferences().InformClientsAboutUpload)
                _clientNotificationQueue.Enqueue(job.AccountId, document.Id);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The job stays unfinished in the history and restarts at the next sign-in.
            _logger.Info("Upload cancelled; it restarts at the next sign-in", job.Id);
            throw;
        }
        catch (Exception exception)
        {
            Fail(job, ErrorCodeOf(exception), isValidationError: false, exception);
        }
    }

    private void Fail(UploadJob job, string errorCode, bool isValidationError, Exception? exception)
    {
        if (exception is null)
            _logger.Warn("Upload failed", job.Id, errorCode);
        else
            _logger.Error(exception, "Upload failed", job.Id, errorCode, UploadServerFailures.DescribeAnswer(exception));

        job.CompleteWithError(errorCode, isValidationError);
        _uploadHistoryService.UpdateJob(job);
        LogUploadAction(job, isSuccess: false);
    }

    /// <summary>The <see cref="UploadErrorCodes"/> code a failed upload is reported under.</summary>
    private static string ErrorCodeOf(Exception exception)
    {
        switch (UploadServerFailures.Classify(exception))
        {
            case UploadServerFailure.VirusScanRejected:
                return UploadErrorCodes.RejectedByVirusScan;
            case UploadServerFailure.TooLarge:
                return UploadErrorCodes.RejectedTooLarge;
            case UploadServerFailure.CutOff:
                return UploadErrorCodes.UploadTimeout;
            case UploadServerFailure.Transient:
                return UploadErrorCodes.ServerError;
        }

        return exception switch
        {
            RequestCancelledException { Reason: RequestCancellationReason.ServerOffline } => UploadErrorCodes.NoInternetConnection,
            HttpRequestException => UploadErrorCodes.NoInternetConnection,
            TimeoutException => UploadErrorCodes.UploadTimeout,
            FileNotFoundException or DirectoryNotFoundException => UploadErrorCodes.FileNotFound,
            _ => UploadErrorCodes.UnknownUploadFailure
        };
    }

    private static void LogUploadAction(UploadJob job, bool isSuccess, long? documentId = null)
    {
        var actionType = job.Source.Type switch
        {
            UploadSourceType.Printer => UploadActionType.UploadPrinter,
            UploadSourceType.Drive => UploadActionType.UploadDrive,
            _ when job.UploadJobArgs?.TotalUploadsCount > 1 => UploadActionType.UploadBulk,
            _ => UploadActionType.UploadFile
        };

        ApplicationAnalytics.Service?.LogUploadAction(actionType, job.UploadJobArgs?.TotalUploadsCount ?? 1,
            Path.GetExtension(job.FinalName), isSuccess, job.ErrorInfo ?? string.Empty, documentId);
    }

    /// <summary>Reports the blob upload's progress on the job as it comes, in order.</summary>
    private sealed class JobProgress(UploadJob job) : IProgress<int>
    {
        public void Report(int value) => job.UpdateProgress(value);
    }
}
