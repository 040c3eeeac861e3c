/*
 * Base row model for the uploads history list. It copies the upload job's identity, naming,
 * account and directory data into read-only properties once, at construction. It also exposes
 * flags that derived row types override to control selection, delivery and deletion. Opening the
 * file's drive location is handled here, with progress and error notifications.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Presentation.ViewModels.UploadsHistory;

public abstract class UploadViewModel : ViewModelBase, IDisposable
{
    protected readonly ILogger _logger = LogManager.GetLogger();

    private readonly IUploadJob _uploadJob;
    private readonly IDriveExplorerService _driveExplorerService;
    private readonly IAppNotificationService _appNotificationService;

    private bool _isSelected;
    private bool _isDeleting;
    private bool _hasLeftHistory;

    protected UploadViewModel(
        IUploadJob uploadJob,
        IDriveExplorerService driveExplorerService,
        IAppNotificationService appNotificationService
    )
    {
        _uploadJob = uploadJob;
        _driveExplorerService = driveExplorerService;
        _appNotificationService = appNotificationService;

        // Name, extension and base name all come from the job's FinalName, so they always agree
        // with each other.
        var fullName = uploadJob.FinalName;
        var fileType = fullName.GetExtension();
        var fileName = fullName.GetFileNameNoExt();

        UploadJobId = uploadJob.Id;
        UploadCreatedAt = uploadJob.CreatedAt;
        FullName = fullName;
        FileType = fileType;
        FileName = fileName;
        Description = uploadJob.Description;
        AccountId = uploadJob.AccountId;
        ClientName = uploadJob.AccountName;
        ParentDirectory = uploadJob.Directory;
        BlobId = uploadJob.BlobId;

        // Always executable; OpenLocationAsync catches its own failures, so this command does not
        // surface exceptions.
        OpenLocationCommand = ReactiveCommand.CreateFromTask(
            OpenLocationAsync,
            Observable.Return(true)
        );

        // Can-execute is a constant false here; the property has a protected setter, so a derived
        // type may assign its own command.
        OpenFileCommand = ReactiveCommand.CreateFromTask(OpenFileAsync, Observable.Return(false));
    }

    public Guid UploadJobId { get; }

    public DateTimeOffset UploadCreatedAt { get; }

    public string FileType { get; }

    public string FileName { get; }

    public string FullName { get; }

    public string ClientName { get; }

    public Directory ParentDirectory { get; }

    public long AccountId { get; }

    /// <summary>
    /// Provides the ability to link the uploaded file's database entry with the uploaded file's job.
    /// </summary>
    public string BlobId { get; }

    /// <summary>
    /// Description entered during the upload process.
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// Virtual flags overridden by derived row types; the base row is not selectable, deliverable
    /// or deletable.
    /// </summary>
    public virtual bool IsSelectable => false;

    public virtual bool IsDeliveryEligible => false;

    /// <summary>
    /// Only PDFs qualify, by a case-insensitive suffix check: "Report.PDF" passes, "Report.docx"
    /// does not.
    /// </summary>
    public bool IsDeliveryFormatSupported =>
        FullName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    public virtual bool IsDeliveryStateEligible => true;

    public virtual bool CanDelete => false;

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public bool IsDeleting
    {
        get => _isDeleting;
        protected set
        {
            // Returning early on an unchanged value avoids sending an IsSelectable notification
            // when nothing changed.
            if (_isDeleting == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _isDeleting, value);
            // IsSelectable is virtual, so a derived type may compute it from IsDeleting; raising
            // it here makes bindings read it again.
            this.RaisePropertyChanged(nameof(IsSelectable));
        }
    }

    public bool HasLeftHistory
    {
        get => _hasLeftHistory;
        protected set => this.RaiseAndSetIfChanged(ref _hasLeftHistory, value);
    }

    public ReactiveCommand<Unit, Unit> OpenLocationCommand { get; protected set; }

    public ReactiveCommand<Unit, Unit> OpenFileCommand { get; protected set; }

    public virtual bool HasActiveStatus => false;

    public virtual void Dispose() { }

    private Task OpenFileAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private async Task OpenLocationAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The info notice is shown before the await, so the user sees feedback while the drive
            // explorer call runs.
            _appNotificationService.ShowInfoNotification(
                Resources.UploadsHistoryOpenLocationInProgressNotificationText
            );
            await _driveExplorerService.OpenDirectoryLocation(AccountId, ParentDirectory.Id);
        }
        catch (Exception ex)
        {
            // Any exception is logged together with the account and directory ids and turned into
            // an error notification, instead of faulting the command.
            _logger.Warn(
                ex,
                $"Failed to open file location. AccountId: {AccountId}, DirectoryId: {ParentDirectory.Id}."
            );
            _appNotificationService.ShowErrorNotification(
                Resources.UploadsHistoryOpenLocationErrorNotificationText
            );
        }
    }
}
