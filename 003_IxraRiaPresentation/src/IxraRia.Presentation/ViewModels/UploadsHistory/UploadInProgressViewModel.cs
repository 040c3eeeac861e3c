/*
 * Mirrors one running upload job in the uploads history: it copies the job's status and progress
 * percent into observable properties and derives display flags and a status string from them.
 * Callers push new job snapshots through UpdateFromJob; each setter raises change notifications
 * for every flag that depends on it. Drive uploads show uploading text even while the job is still
 * new.
 */
using System;
using Avalonia.Media;
using ReactiveUI;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Presentation.ViewModels.UploadsHistory;

public class UploadInProgressViewModel : UploadViewModel
{
    private readonly bool _isDriveUpload;
    private int _progressPercent;
    private UploadJobStatus _status;
    private string _statusText = Resources.UploadStatusPreparingText;

    public UploadInProgressViewModel(
        IUploadJob uploadJob,
        IDriveExplorerService driveExplorerService,
        IAppNotificationService appNotificationService
    ) : base(uploadJob, driveExplorerService, appNotificationService)
    {
        // Must be set before UpdateFromJob, because the Status setter calls UpdateStatusText,
        // which reads this flag.
        _isDriveUpload = uploadJob.Source?.Type == UploadSourceType.Drive;
        UpdateFromJob(uploadJob);
        // Still needed, because the Status setter skips UpdateStatusText when the job's status
        // equals the field's default value.
        UpdateStatusText();
        // Records when this view model was created, not any time read from the job.
        Date = DateTime.Now;
    }

    public int ProgressPercent
    {
        get => _progressPercent;
        set
        {
            // Returning early here means no notifications are raised for the flags when the value
            // is unchanged.
            if (_progressPercent == value)
                return;

            this.RaiseAndSetIfChanged(ref _progressPercent, value);
            this.RaisePropertyChanged(nameof(IsFinalizing));
            this.RaisePropertyChanged(nameof(IsIndeterminate));
        }
    }

    public UploadJobStatus Status
    {
        get => _status;
        private set
        {
            // Captured first because RaiseAndSetIfChanged overwrites the field before the
            // comparison below.
            var oldStatus = _status;
            this.RaiseAndSetIfChanged(ref _status, value);
            if (oldStatus != value)
            {
                this.RaisePropertyChanged(nameof(IsPreparing));
                this.RaisePropertyChanged(nameof(IsUploading));
                this.RaisePropertyChanged(nameof(HasActiveStatus));
                this.RaisePropertyChanged(nameof(IsFinalizing));
                this.RaisePropertyChanged(nameof(IsIndeterminate));
                UpdateStatusText();
                this.RaisePropertyChanged(nameof(IsCompleted));
            }
        }
    }


    public bool IsPreparing => Status == UploadJobStatus.New;

    public bool IsUploading => Status is UploadJobStatus.UploadingBlob or UploadJobStatus.CreatingDocument;

    public bool IsCompleted => Status is UploadJobStatus.Finished or UploadJobStatus.Unsuccessful;

    public override bool HasActiveStatus => IsPreparing || IsUploading;

    /// <summary>
    /// A job still at UploadingBlob with progress 98 already counts as finalizing.
    /// </summary>
    public bool IsFinalizing => Status == UploadJobStatus.CreatingDocument || ProgressPercent >= 98;

    /// <summary>
    /// An uploading job at 0 percent shows an indeterminate bar until progress arrives.
    /// </summary>
    public bool IsIndeterminate => IsPreparing || IsFinalizing || ProgressPercent <= 0;


    public string StatusText
    {
        get => _statusText;
        private set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    public DateTime Date { get; set; }

    public void UpdateFromJob(IUploadJob uploadJob)
    {
        // Status is applied before progress, so progress notifications see the new status.
        Status = uploadJob.Status;
        ProgressPercent = uploadJob.Progress;
    }

    private void UpdateStatusText()
    {
        if (Status == UploadJobStatus.New)
        {
            StatusText = _isDriveUpload
                ? Resources.UploadStatusUploadingText
                : Resources.UploadStatusPreparingText;
            return;
        }

        // Finished and Unsuccessful jobs get an empty status text.
        StatusText = Status switch
        {
            UploadJobStatus.UploadingBlob => Resources.UploadStatusUploadingText,
            UploadJobStatus.CreatingDocument => Resources.UploadStatusUploadingText,
            _ => string.Empty
        };
    }
}
