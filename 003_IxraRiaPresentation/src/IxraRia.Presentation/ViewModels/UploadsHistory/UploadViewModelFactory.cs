/*
 * Builds the uploads-history row model that matches an upload job's status. It gives each kind of
 * row only the injected services that its constructor takes. It also creates one retry use case
 * from the upload and history services and shares it across all failed rows. The typed Create
 * methods are public, so callers can build a specific row kind without the status switch.
 */
using IxraRia.Presentation.Interfaces;
using IxraRia.Application.Interfaces;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.UseCases;

namespace IxraRia.Presentation.ViewModels.UploadsHistory;

public class UploadViewModelFactory : IUploadViewModelFactory
{
    private readonly IDispatcher _uiDispatcher;
    private readonly IUploadService _uploadService;
    private readonly IUploadHistoryService _uploadHistoryService;
    private readonly IOpenInWebService _openInWebService;
    private readonly IDocumentActionsService _documentActionsService;
    private readonly IClientNotificationQueue _clientNotificationQueue;
    private readonly IDriveEntryActionsService _driveEntryActionsService;
    private readonly IDriveExplorerService _driveExplorerService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly INetworkStatusService _networkStatusService;
    private readonly IApplicationFeatureService _applicationFeatureService;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Optional, null by default, and passed only to failed-upload rows, which therefore may
    /// receive null.
    /// </summary>
    private readonly IFileTree _fileTree;

    /// <summary>
    /// Created once per factory, so every failed row from this factory shares the same instance.
    /// </summary>
    private readonly RetryUploadUseCase _retryUploadUseCase;

    public UploadViewModelFactory(
        IDispatcher uiDispatcher,
        IUploadService uploadService,
        IUploadHistoryService uploadHistoryService,
        IOpenInWebService openInWebService,
        IDocumentActionsService documentActionsService,
        IClientNotificationQueue clientNotificationQueue,
        IDriveEntryActionsService driveEntryActionsService,
        IDriveExplorerService driveExplorerService,
        IAppNotificationService appNotificationService,
        INetworkStatusService networkStatusService,
        IApplicationFeatureService applicationFeatureService,
        INavigationService navigationService,
        IFileTree fileTree = null
    )
    {
        _uiDispatcher = uiDispatcher;
        _uploadService = uploadService;
        _uploadHistoryService = uploadHistoryService;
        _openInWebService = openInWebService;
        _documentActionsService = documentActionsService;
        _clientNotificationQueue = clientNotificationQueue;
        _driveEntryActionsService = driveEntryActionsService;
        _driveExplorerService = driveExplorerService;
        _appNotificationService = appNotificationService;
        _networkStatusService = networkStatusService;
        _applicationFeatureService = applicationFeatureService;
        _navigationService = navigationService;
        _fileTree = fileTree;

        _retryUploadUseCase = new RetryUploadUseCase(
            _uploadService,
            _uploadHistoryService
        );
    }

    public UploadViewModel CreateUploadViewModel(IUploadJob uploadJob)
    {
        // Finished maps to a finished row and Unsuccessful to a failed row; New, UploadingBlob and
        // CreatingDocument share the default branch.
        switch (uploadJob.Status)
        {
            case UploadJobStatus.Finished:
                return CreateFinishedUploadViewModel(uploadJob);
            case UploadJobStatus.Unsuccessful:
                return CreateFailedUploadViewModel(uploadJob);
            case UploadJobStatus.New:
            case UploadJobStatus.UploadingBlob:
            case UploadJobStatus.CreatingDocument:
            // The default branch also catches any status not listed, so unknown values are shown
            // as in-progress rows.
            default:
                return CreateUploadInProgressViewModel(uploadJob);
        }
    }

    /// <summary>
    /// Does no status check of its own; CreateUploadViewModel is the status-aware entry point.
    /// </summary>
    public UploadInProgressViewModel CreateUploadInProgressViewModel(IUploadJob uploadJob)
    {
        // In-progress rows get only the two services the base class needs to open the file's
        // location.
        return new UploadInProgressViewModel(uploadJob, _driveExplorerService, _appNotificationService);
    }

    public FailedUploadViewModel CreateFailedUploadViewModel(IUploadJob uploadJob)
    {
        return new FailedUploadViewModel(
            uploadJob,
            _driveExplorerService,
            _appNotificationService,
            _uploadHistoryService,
            _retryUploadUseCase,
            _fileTree
        );
    }

    public FinishedUploadViewModel CreateFinishedUploadViewModel(IUploadJob uploadJob)
    {
        // Finished rows get every injected service except the upload service and the file tree,
        // and they do not get the retry use case.
        return new FinishedUploadViewModel(
            uploadJob,
            _uiDispatcher,
            _openInWebService,
            _documentActionsService,
            _clientNotificationQueue,
            _uploadHistoryService,
            _driveEntryActionsService,
            _driveExplorerService,
            _appNotificationService,
            _networkStatusService,
            _applicationFeatureService,
            _navigationService
        );
    }
}
