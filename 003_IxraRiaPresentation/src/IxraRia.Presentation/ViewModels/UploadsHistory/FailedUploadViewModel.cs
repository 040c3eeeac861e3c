/*
 * View model for a failed entry in the uploads history. At construction it turns the job's error
 * code into display text, decides whether retry is offered and picks the shown date. Retry and
 * Delete both go through the upload history service: Retry reads the stored job, removes the
 * entry, then reruns the job, while Delete also drops the document from the file tree when a
 * validation error came from a Drive source. For an empty-file validation failure from Drive, a
 * two-second background timer rechecks the job before clearing IsValidatingFailure on the main
 * thread, and Dispose cancels that timer.
 */
using System;
using System.IO;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using IxraRia.Uploads.Application.UseCases;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Core.Domain.Services.Uploads;
using ReactiveUI;

namespace IxraRia.Presentation.ViewModels.UploadsHistory;

public class FailedUploadViewModel : UploadViewModel
{
    private readonly IUploadHistoryService _uploadHistoryService;
    private readonly RetryUploadUseCase _retryUploadUseCase;
    private readonly IUploadJob _uploadJob;
    private readonly IAppNotificationService _appNotificationService;
    /// <summary>
    /// Optional; when null, Delete logs a warning and skips the Drive document removal.
    /// </summary>
    private readonly IFileTree? _fileTree;
    private readonly ILogger _logger = LogManager.GetLogger();
    /// <summary>
    /// Created only when the validation delay timer starts; Dispose cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _validationDelayCts;
    /// <summary>
    /// Backing field for IsValidatingFailure, set directly in the constructor so no change
    /// notification is raised before any binding exists.
    /// </summary>
    private bool _isValidatingFailure;
    /// <summary>
    /// Makes Dispose run once, so a second call neither touches the disposed token source nor calls
    /// base Dispose again.
    /// </summary>
    private bool _disposed;

    public FailedUploadViewModel(
        IUploadJob uploadJob,
        IDriveExplorerService driveExplorerService,
        IAppNotificationService appNotificationService,
        IUploadHistoryService uploadHistoryService,
        RetryUploadUseCase retryUploadUseCase,
        IFileTree? fileTree = null
    )
        : base(uploadJob, driveExplorerService, appNotificationService)
    {
        _uploadJob = uploadJob;
        _appNotificationService = appNotificationService;
        _uploadHistoryService = uploadHistoryService;
        _retryUploadUseCase = retryUploadUseCase;
        _fileTree = fileTree;
        ErrorText = GetLocalizedErrorMessage(uploadJob);
        IsValidationError = uploadJob.IsValidationError;
        CanRetry = DetermineCanRetry(uploadJob);

        // CompletedAt is preferred; CreatedAt is the fallback for a job that has no completion
        // time. Both are shown in local time.
        Date =
            uploadJob.CompletedAt?.DateTime.ToLocalTime()
            ?? uploadJob.CreatedAt.DateTime.ToLocalTime();

        // Only this combination starts in the pending state; every other failure has
        // IsValidatingFailure false from the start.
        if (
            IsValidationError
            && uploadJob.ErrorInfo == UploadErrorCodes.EmptyFile
            && uploadJob.Source?.Type == UploadSourceType.Drive
        )
        {
            _isValidatingFailure = true;
            StartValidationDelayTimer();
        }

        RetryCommand = ReactiveCommand.Create(Retry);
        DeleteCommand = ReactiveCommand.Create(Delete);
    }

    /// <summary>
    /// True while the delay timer has not yet confirmed the empty-file failure. The timer changes
    /// it only through the main thread scheduler.
    /// </summary>
    public bool IsValidatingFailure
    {
        get => _isValidatingFailure;
        private set => this.RaiseAndSetIfChanged(ref _isValidatingFailure, value);
    }

    public System.Windows.Input.ICommand RetryCommand { get; }
    public System.Windows.Input.ICommand DeleteCommand { get; }
    public string ErrorText { get; }
    public bool IsValidationError { get; }
    public bool CanRetry { get; }
    public DateTime Date { get; }

    public override void Dispose()
    {
        if (_disposed)
            return;

        // Cancel comes before Dispose, because calling Cancel on an already disposed source
        // throws. A pending delay then ends with OperationCanceledException.
        _validationDelayCts?.Cancel();
        _validationDelayCts?.Dispose();
        _disposed = true;

        base.Dispose();
    }

    /// <summary>
    /// Two passes. Validation errors use the validation table, and any other code in that pass,
    /// even one from the failure table such as FileNotFound, is shown as its raw text.
    /// Non-validation errors use the failure table, with unknown codes again shown raw. A null or
    /// empty ErrorInfo gives the generic message.
    /// </summary>
    private static string GetLocalizedErrorMessage(IUploadJob uploadJob)
    {
        if (uploadJob.IsValidationError && !string.IsNullOrEmpty(uploadJob.ErrorInfo))
        {
            return uploadJob.ErrorInfo switch
            {
                UploadErrorCodes.FileTooLarge =>
                    Resources.UploadsHistoryValidationErrorFileTooLarge,
                UploadErrorCodes.EmptyFile =>
                    Resources.UploadsHistoryValidationErrorEmptyFile,
                UploadErrorCodes.UnsupportedFormat =>
                    Resources.UploadsHistoryValidationErrorUnsupportedFormat,
                _ => uploadJob.ErrorInfo!
            };
        }

        if (!string.IsNullOrEmpty(uploadJob.ErrorInfo))
        {
            return uploadJob.ErrorInfo switch
            {
                UploadErrorCodes.FileNotFound =>
                    Resources.UploadsHistoryFailureErrorFileNotFound,
                UploadErrorCodes.UploadTimeout =>
                    Resources.UploadsHistoryFailureErrorUploadTimeout,
                UploadErrorCodes.NoInternetConnection =>
                    Resources.UploadsHistoryFailureErrorNoInternetConnection,
                UploadErrorCodes.PrintingFailure =>
                    Resources.UploadsHistoryFailureErrorPrintingFailure,
                UploadErrorCodes.PrintJobAborted =>
                    Resources.UploadsHistoryFailureErrorPrintJobAborted,
                UploadErrorCodes.ConversionFailure =>
                    Resources.UploadsHistoryFailureErrorConversionFailure,
                UploadErrorCodes.FileDamaged =>
                    Resources.UploadsHistoryFailureErrorFileDamaged,
                UploadErrorCodes.TargetDirectoryDeleted =>
                    Resources.UploadsHistoryFailureErrorTargetDirectoryDeleted,
                UploadErrorCodes.ServerError =>
                    Resources.UploadsHistoryFailureErrorServerError,
                UploadErrorCodes.RejectedByVirusScan =>
                    Resources.UploadsHistoryFailureErrorRejectedByVirusScan,
                UploadErrorCodes.RejectedTooLarge =>
                    Resources.UploadsHistoryFailureErrorRejectedTooLarge,
                UploadErrorCodes.ContentRejected =>
                    Resources.UploadsHistoryFailureErrorContentRejected,
                UploadErrorCodes.UnknownUploadFailure =>
                    Resources.UploadsHistoryFailureErrorUnknown,
                UploadErrorCodes.UnknownPreparingFailure =>
                    Resources.UploadsHistoryFailureErrorUnknown,
                _ => uploadJob.ErrorInfo!
            };
        }

        return Resources.UploadsHistoryFailedJobErrorOccuredTxt;
    }

    /// <summary>
    /// Order matters: validation errors and Drive sources never allow retry, whatever the code. An
    /// empty ErrorInfo or an unlisted code allows it. UnknownPreparingFailure allows retry unless
    /// the source is Printer, and a null Source counts as not Printer.
    /// </summary>
    private static bool DetermineCanRetry(IUploadJob uploadJob)
    {
        if (uploadJob.IsValidationError)
            return false;

        if (uploadJob.Source?.Type == UploadSourceType.Drive)
            return false;

        if (!string.IsNullOrEmpty(uploadJob.ErrorInfo))
        {
            return uploadJob.ErrorInfo switch
            {
                UploadErrorCodes.UploadTimeout => true,
                UploadErrorCodes.NoInternetConnection => true,
                UploadErrorCodes.UnknownUploadFailure => true,
                UploadErrorCodes.ServerError => true,
                UploadErrorCodes.RejectedByVirusScan => false,
                UploadErrorCodes.RejectedTooLarge => false,
                UploadErrorCodes.PrintingFailure => false,
                UploadErrorCodes.PrintJobAborted => false,
                UploadErrorCodes.ConversionFailure => false,
                UploadErrorCodes.FileDamaged => false,
                UploadErrorCodes.FileNotFound => false,
                UploadErrorCodes.TargetDirectoryDeleted => false,
                UploadErrorCodes.ContentRejected => false,
                UploadErrorCodes.UnknownPreparingFailure =>
                    uploadJob.Source?.Type != UploadSourceType.Printer,
                _ => true
            };
        }

        return true;
    }

    /// <summary>
    /// The job is read before Delete, because Delete removes it from the history.
    /// </summary>
    private void Retry()
    {
        try
        {
            var uploadJob = _uploadHistoryService.GetJob(UploadJobId);
            // A missing job throws here and is caught below, so nothing is removed and nothing is
            // rerun.
            uploadJob.ThrowIfArgumentNull(nameof(uploadJob));

            // Delete catches its own errors, so the rerun still happens even if removing the
            // history entry failed.
            Delete();

            _retryUploadUseCase.Run(uploadJob);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to retry upload");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }
    }

    /// <summary>
    /// The history entry is removed first. A failure there is reported but does not stop the Drive
    /// step.
    /// </summary>
    private void Delete()
    {
        try
        {
            _uploadHistoryService.RemoveJob(UploadJobId);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to delete upload");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }

        // Uses the job captured at construction, not a fresh read from the history service.
        if (IsValidationError && _uploadJob.Source is DriveUpload driveUpload)
        {
            try
            {
                _logger.Info("Attempting to delete validation failed file from Drive", driveUpload.OriginalPath);

                // This return ends only the Drive step; the history entry has already been
                // removed.
                if (_fileTree == null)
                {
                    _logger.Warn("FileTree not available, cannot delete file from Drive", driveUpload.OriginalPath);
                    return;
                }

                // RemoveDocument is called only for a tracked path. An untracked path is just
                // logged.
                if (_fileTree.TryGetDocument(driveUpload.OriginalPath, out _))
                {
                    _logger.Info("Removing document from FileTree (Drive will handle physical deletion)", driveUpload.OriginalPath);
                    _fileTree.RemoveDocument(driveUpload.OriginalPath, TrashReason.DeletedLocally);
                    _logger.Info("Document removed from FileTree successfully", driveUpload.OriginalPath);
                }
                else
                {
                    _logger.Warn("Document not found in FileTree, already deleted or not tracked", driveUpload.OriginalPath);
                }
            }
            catch (IOException ex)
            {
                // All three handlers show the same notification; they differ only in the log
                // message.
                _logger.Error(ex, "Failed to delete file from Drive", driveUpload.OriginalPath);
                _appNotificationService.ShowErrorNotification(
                    Resources.UploadsHistoryFileDeleteErrorNotificationTxt
                );
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.Error(ex, "Access denied when deleting file from Drive", driveUpload.OriginalPath);
                _appNotificationService.ShowErrorNotification(
                    Resources.UploadsHistoryFileDeleteErrorNotificationTxt
                );
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected error deleting file from Drive", driveUpload.OriginalPath);
                _appNotificationService.ShowErrorNotification(
                    Resources.UploadsHistoryFileDeleteErrorNotificationTxt
                );
            }
        }
    }

    /// <summary>
    /// Called only from the constructor, after the flag has been set to true.
    /// </summary>
    private void StartValidationDelayTimer()
    {
        _validationDelayCts = new CancellationTokenSource();
        // Reads the id once on the constructing thread, so the background task does not read the
        // property.
        var jobId = UploadJobId;

        _ = Task.Run(
            async () =>
            {
                try
                {
                    // If Dispose cancels during the wait, the catch below logs and leaves
                    // IsValidatingFailure unchanged.
                    await Task.Delay(TimeSpan.FromSeconds(2), _validationDelayCts.Token);
                    var currentJob = _uploadHistoryService.GetJob(jobId);
                    // If the job was removed, the task returns without clearing the flag.
                    if (currentJob == null)
                    {
                        _logger.Debug("Validation delay timer: Job was removed", jobId);
                        return;
                    }

                    // If the status changed, the flag also stays true, as it does in the
                    // error-changed case below.
                    if (currentJob.Status != UploadJobStatus.Unsuccessful)
                    {
                        _logger.Debug("Validation delay timer: Job is no longer failed", jobId, currentJob.Status);
                        return;
                    }

                    if (!currentJob.IsValidationError
                        || currentJob.ErrorInfo != UploadErrorCodes.EmptyFile)
                    {
                        _logger.Debug("Validation delay timer: Error changed", jobId, currentJob.ErrorInfo);
                        return;
                    }

                    _logger.Debug("Validation delay timer: Showing validation error", jobId);
                    // The setter raises a change notification, so it is scheduled on the main
                    // thread rather than set from the pool thread.
                    RxApp.MainThreadScheduler.Schedule(() => IsValidatingFailure = false);
                }
                catch (OperationCanceledException) { _logger.Debug("Validation delay timer cancelled", jobId); }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in validation delay timer", jobId);
                    // Any other failure clears the flag the same way as the confirmed case, so the
                    // entry does not stay pending.
                    RxApp.MainThreadScheduler.Schedule(() => IsValidatingFailure = false);
                }
            },
            _validationDelayCts.Token
        );
    }
}
