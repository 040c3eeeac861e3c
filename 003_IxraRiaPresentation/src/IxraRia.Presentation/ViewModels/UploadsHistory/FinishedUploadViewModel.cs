/*
 * Backs one finished upload in the upload history list, exposing its completion time, the document
 * it produced, and commands that act on that document in the drive, on the web or in the client
 * notification queue. The constructor reads the applied actions and client notification status
 * once, then listens to the queue's Changed event so that a change for this document posts a
 * refresh to the UI dispatcher. Most Can/Is properties combine a valid document id with feature
 * flags and permission helpers, so they all turn false when the job has no uploaded document.
 * Deletion runs through a confirmation notification, a pool-thread delete and a result
 * notification, with IsDeleting set and cleared through the dispatcher. Dispose must run to detach
 * from the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Models;
using IxraRia.Application.Services;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Exceptions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Specifications.DocumentActions;
using IxraRia.Core.Domain.Specifications.WebActions;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Data;
using IxraRia.Presentation.Services;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Presentation.ViewModels.UploadsHistory;

/// <summary>
/// ViewModel for finished uploaded files in the history view.
/// </summary>
public class FinishedUploadViewModel : UploadViewModel
{
    /// <summary>
    /// How long deletion waits for a network connection; when none appears in this time, the delete
    /// reports Failed without calling the drive service.
    /// </summary>
    public static readonly TimeSpan DeleteConnectionTimeout = TimeSpan.FromSeconds(1);

    private readonly IDispatcher _uiDispatcher;
    private readonly IOpenInWebService _openInWebService;
    private readonly IDocumentActionsService _documentActionsService;
    private readonly IClientNotificationQueue _clientNotificationQueue;
    private readonly IUploadHistoryService _uploadHistoryService;
    private readonly IDriveEntryActionsService _driveEntryActionsService;
    private readonly IDriveExplorerService _driveExplorerService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly INetworkStatusService _networkStatusService;
    private readonly IApplicationFeatureService _applicationFeatureService;
    /// <summary>
    /// May be null; DocumentId and ParentId then fall back to -1 and HasValidDocInfo is false,
    /// which disables every document action below.
    /// </summary>
    private readonly Document? _uploadedDocument;
    private readonly AppliedActionsHelper _appliedActionsHelper;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Replaced together with _clientNotificationStatus by ReadAppliedActions, in the constructor
    /// and later only on the UI thread through RefreshAppliedActions.
    /// </summary>
    private List<AppliedAction> _appliedActions;
    private ClientNotificationStatus _clientNotificationStatus;

    public FinishedUploadViewModel(
        IUploadJob uploadJob,
        IDispatcher uiDispatcher,
        IOpenInWebService openInWebService,
        IDocumentActionsService documentActionsService,
        IClientNotificationQueue clientNotificationQueue,
        IUploadHistoryService uploadHistoryService,
        IDriveEntryActionsService driveEntryActionsService,
        IDriveExplorerService driveExplorerService,
        IAppNotificationService appNotificationService,
        INetworkStatusService networkStatusService,
        IApplicationFeatureService applicationFeatureService,
        INavigationService navigationService)
        : base(uploadJob, driveExplorerService, appNotificationService)
    {
        _uiDispatcher = uiDispatcher;
        _openInWebService = openInWebService;
        _documentActionsService = documentActionsService;
        _clientNotificationQueue = clientNotificationQueue;
        _uploadHistoryService = uploadHistoryService;
        _driveEntryActionsService = driveEntryActionsService;
        _driveExplorerService = driveExplorerService;
        _appNotificationService = appNotificationService;
        _networkStatusService = networkStatusService;
        _navigationService = navigationService;
        _applicationFeatureService = applicationFeatureService;
        _appliedActionsHelper = new AppliedActionsHelper(_applicationFeatureService);

        // When the job has no completion time, the current local time is shown instead.
        UploadCompletedAt = uploadJob.CompletedAt?.DateTime.ToLocalTime() ?? DateTime.Now;
        _uploadedDocument = uploadJob.UploadedDocument;
        (_clientNotificationStatus, _appliedActions) = ReadAppliedActions();

        // This handler keeps the view model reachable from the queue until Dispose removes it.
        _clientNotificationQueue.Changed += OnClientNotificationQueueChanged;

        // Async handlers go through CreateFromTask so the command stays busy until the returned
        // task finishes.
        OpenFileCommand = ReactiveCommand.CreateFromTask(OpenFileAsync);
        OpenLocationCommand = ReactiveCommand.CreateFromTask(OpenLocationAsync);
        DeliveryActionCommand = ReactiveCommand.CreateFromTask(ExecuteDeliveryAction);
        ExecuteWebActionCommand = ReactiveCommand.Create<WebActionType>(ExecuteWebAction);
        DeleteUploadCommand = ReactiveCommand.Create(DeleteUpload);
        SendNotificationCommand = ReactiveCommand.CreateFromTask(SendNotificationAsync);
        EditUploadCommand = ReactiveCommand.Create(EditUpload);
    }

    private readonly ILogger _logger = LogManager.GetLogger();

    public DateTime UploadCompletedAt { get; set; }

    /// <summary>
    /// -1 means there is no uploaded document; IsValidDocId treats the same value as invalid.
    /// </summary>
    public long DocumentId => _uploadedDocument?.Id ?? -1;

    public long ParentId => _uploadedDocument?.ParentId ?? -1;

    public ReactiveCommand<Unit, Unit> DeliveryActionCommand { get; }

    public ReactiveCommand<WebActionType, Unit> ExecuteWebActionCommand { get; }

    public ReactiveCommand<Unit, Unit> DeleteUploadCommand { get; }

    public ReactiveCommand<Unit, Unit> EditUploadCommand { get; }

    public ReactiveCommand<Unit, Unit> SendNotificationCommand { get; }

    public ClientNotificationStatus ClientNotificationStatus => _clientNotificationStatus;

    public List<AppliedAction> AppliedActions => _appliedActions;

    public bool HasAppliedActions => AppliedActions.Count > 0;

    /// <summary>
    /// Needs the tax return delivery feature flag, a valid document and a supported delivery format
    /// all at once.
    /// </summary>
    public bool CanExecuteDeliveryAction =>
        _applicationFeatureService.IsFeatureEnabled(ApplicationFeatures.TaxReturnDelivery) && HasValidDocInfo &&
        IsDeliveryFormatSupported;

    public bool CanExecuteConfigAndSend =>
        _applicationFeatureService.IsFeatureEnabled(ApplicationFeatures.ConfigureAndSend) && HasValidDocInfo &&
        IsDeliveryFormatSupported;

    /// <summary>
    /// True when either delivery path is available, even if only one of them is.
    /// </summary>
    public bool HasDeliveryActions => CanExecuteDeliveryAction || CanExecuteConfigAndSend;

    public bool IsConfigAndSendEnabled =>
        ConfigAndSendRestriction == ConfigureAndSendRestriction.None;

    /// <summary>
    /// Each restriction maps to its own explanation; None and any other value show the normal
    /// button tooltip.
    /// </summary>
    public string ConfigAndSendTooltip => ConfigAndSendRestriction switch
    {
        ConfigureAndSendRestriction.PrivateFolder => Resources.UploadsHistoryConfigAndSendPrivateFolderTooltip,
        ConfigureAndSendRestriction.ClientEditableFolder => Resources.UploadsHistoryConfigAndSendClientEditableFolderTooltip,
        ConfigureAndSendRestriction.DocumentNotEditable => Resources.UploadsHistoryConfigAndSendDocumentNotEditableTooltip,
        _ => Resources.UploadsHistoryConfigAndSendButtonTooltip
    };

    /// <summary>
    /// A null document or a null flag counts as no initiated signature request, because only an
    /// explicit true blocks it.
    /// </summary>
    public bool CanRequestSignature =>
        HasValidDocInfo && _uploadedDocument?.HasInitiatedSignatureRequest != true && DocumentActionsPermissions.IsRequestSignatureAllowed(ParentDirectory, _uploadedDocument, FileType);

    public bool CanLinkJobs =>
        HasValidDocInfo && DocumentActionsPermissions.IsLinkJobsAllowed(_uploadedDocument);

    public bool CanManageAccess =>
        HasValidDocInfo && DocumentActionsPermissions.IsManageAccessAllowed(_uploadedDocument);

    public bool CanOpenInWeb =>
        HasValidDocInfo && DocumentActionsPermissions.IsOpenInWebAllowed();

    /// <summary>
    /// Hidden once an applied action of type RequestApproval is present, so it changes whenever
    /// AppliedActions is refreshed.
    /// </summary>
    public bool CanRequestApproval =>
        HasValidDocInfo && !HasAppliedAction(AppliedActionType.RequestApproval) &&
        DocumentActionsPermissions.IsRequestApprovalAllowed(ParentDirectory);

    public bool CanLinkToInvoice =>
        HasValidDocInfo && DocumentActionsPermissions.IsLinkToInvoiceAllowed(ParentDirectory);

    /// <summary>
    /// Only NotRequested allows sending; after enqueuing, the queue's Changed event refreshes the
    /// status and raises this property again.
    /// </summary>
    public bool CanSendNotification =>
        HasValidDocInfo && ClientNotificationStatus == ClientNotificationStatus.NotRequested &&
        DocumentActionsPermissions.IsSendNotificationAllowed(ParentDirectory, _uploadedDocument);

    public override bool CanDelete =>
        HasValidDocInfo && DocumentActionsPermissions.IsDeleteAllowed(_uploadedDocument);

    /// <summary>
    /// Both a non-null document and an id other than -1 are needed, so a document whose Id is -1 is
    /// also invalid.
    /// </summary>
    public bool IsValidDocId => _uploadedDocument != null && _uploadedDocument.Id != -1;
    public bool HasValidDocInfo => IsValidDocId;

    /// <summary>
    /// A row being deleted cannot be selected, which keeps it out of bulk actions while the delete
    /// runs.
    /// </summary>
    public override bool IsSelectable => HasValidDocInfo && !IsDeleting;

    public override bool IsDeliveryEligible => CanExecuteDeliveryAction && IsDeliveryStateEligible;

    /// <summary>
    /// False once the document has already been delivered to the client.
    /// </summary>
    public override bool IsDeliveryStateEligible =>
        !TaxReturnDeliveryAvailability.IsDeliveredToClient(_uploadedDocument);

    private ConfigureAndSendRestriction ConfigAndSendRestriction =>
        ConfigureAndSendAvailability.GetRestriction(ParentDirectory, _uploadedDocument);

    public void MarkAsDeleting()
    {
        IsDeleting = true;
    }

    /// <summary>
    /// Flags the row as deleting, waits briefly for a connection, deletes through the drive service
    /// and then updates the history; every failure path clears IsDeleting and returns Failed
    /// instead of throwing.
    /// </summary>
    public async Task<DriveEntryDeleteResult> DeleteDocumentAsync()
    {
        // Awaited on the UI thread before any network work, so IsSelectable turns false first.
        await _uiDispatcher.InvokeAsync(MarkAsDeleting);

        try
        {
            //Check if connection is available
            if (!_networkStatusService.WaitConnection(DeleteConnectionTimeout))
            {
                await _uiDispatcher.InvokeAsync(() => IsDeleting = false);
                return DriveEntryDeleteResult.Failed;
            }

            var result = await _driveEntryActionsService.DeleteDocument(AccountId, ParentDirectory.Id, DocumentId);
            // Exceptions thrown here, as well as from the delete call, land in the catch below and
            // are reported as Failed.
            CompleteDeletion(result);
            return result;
        }
        catch (Exception e)
        {
            // Logged with the account, directory and document ids so the failed request can be
            // traced.
            _logger.LogGenericException(e, "Delete from drive failed", AccountId, ParentDirectory.Id, DocumentId);
            await _uiDispatcher.InvokeAsync(() => IsDeleting = false);
            return DriveEntryDeleteResult.Failed;
        }
    }

    /// <summary>
    /// Deleted and NotFound both mean the document is gone, so the job leaves the history; any
    /// other result only clears IsDeleting so the row becomes usable again.
    /// </summary>
    public void CompleteDeletion(DriveEntryDeleteResult result)
    {
        if (result is DriveEntryDeleteResult.Deleted or DriveEntryDeleteResult.NotFound)
        {
            // When the history service does not remove the job, the row marks itself with
            // HasLeftHistory instead.
            if (!_uploadHistoryService.RemoveJob(UploadJobId))
            {
                _uiDispatcher.Invoke(() => HasLeftHistory = true);
            }
        }
        else
        {
            // Invoke is synchronous, so the flag is reset before the result is returned to the
            // caller.
            _uiDispatcher.Invoke(() => IsDeleting = false);
        }
    }

    public override void Dispose()
    {
        // Detaches first so no refresh is posted while the base class tears down.
        _clientNotificationQueue.Changed -= OnClientNotificationQueueChanged;
        base.Dispose();
    }

    /// <summary>
    /// Works out the notification status first because the applied action list is built from it.
    /// </summary>
    private (ClientNotificationStatus Status, List<AppliedAction> Actions) ReadAppliedActions()
    {
        // The short circuit skips querying the queue when there is no valid document id.
        var isClientNotificationQueued = IsValidDocId && _clientNotificationQueue.IsQueued(DocumentId);
        var status = AppliedActionsHelper.GetClientNotificationStatus(_uploadedDocument, isClientNotificationQueued);
        return (status, _appliedActionsHelper.GetAppliedActions(_uploadedDocument, status));
    }

    private void OnClientNotificationQueueChanged(object? sender, ClientNotificationQueueChangedEventArgs e)
    {
        // Ignores changes for other documents and any change when this row has no valid id.
        if (!IsValidDocId || !e.DocumentIds.Contains(DocumentId))
        {
            return;
        }

        // Posted rather than invoked because the event may arrive on any thread and the fields
        // must change on the UI thread.
        _uiDispatcher.Post(RefreshAppliedActions);
    }

    private void RefreshAppliedActions()
    {
        (_clientNotificationStatus, _appliedActions) = ReadAppliedActions();
        // These properties are derived from the two replaced fields, so bindings would stay stale
        // without the notifications.
        this.RaisePropertyChanged(nameof(ClientNotificationStatus));
        this.RaisePropertyChanged(nameof(AppliedActions));
        this.RaisePropertyChanged(nameof(HasAppliedActions));
        this.RaisePropertyChanged(nameof(CanSendNotification));
    }

    private bool HasAppliedAction(AppliedActionType actionType) =>
        AppliedActions.Any(a => a.Type == actionType);

    private void EditUpload()
    {
        // Passes this view model itself as the subject of the edit page.
        _navigationService.GoToEditPage(this);
    }

    /// <summary>
    /// Opens the document's existing tax return on the web, or creates one first, while a loading
    /// notification tracks the work; failures before the task starts show a generic error.
    /// </summary>
    private async Task ExecuteDeliveryAction()
    {
        try
        {
            // Checked before anything else, ahead of the document check.
            _applicationFeatureService.EnsureFeatureEnabled(ApplicationFeatures.TaxReturnDelivery);

            if (_uploadedDocument == null)
            {
                throw new InvalidOperationException(
                    "Cannot execute tax return delivery action when the uploaded document is not set.");
            }

            var documentId = _uploadedDocument.Id;
            // Stays null when the document has no tax return yet, which selects creation in
            // ExecuteDeliveryActionInternal.
            var existingTaxReturnId = default(long?);
            if (_uploadedDocument.TaxReturn != null)
            {
                existingTaxReturnId = _uploadedDocument.TaxReturn.Id;
            }

            var loadingMessage = Resources.UploadsHistoryTaxReturnOpenNotification;
            // With no existing tax return the loading text announces creation instead of opening.
            if (!existingTaxReturnId.HasValue)
            {
                loadingMessage = Resources.UploadsHistoryTaxReturnCreateNotification;
            }

            // The work starts on the thread pool before the notification is shown; the
            // notification receives a factory returning the already running task.
            var deliveryActionTask = Task.Run(() => ExecuteDeliveryActionInternal(AccountId, documentId, existingTaxReturnId));
            await _appNotificationService.ShowLoadingNotification(
                loadingMessage,
                () => deliveryActionTask,
                Resources.UploadsHistoryTaxReturnOpenSuccessNotification
            );
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to execute delivery action");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }
    }

    /// <summary>
    /// Returns a TaskResult instead of throwing, so the loading notification can show success or a
    /// failure text. For example, with existingTaxReturnId null a tax return is created first and
    /// its new id is used to open the page.
    /// </summary>
    private async Task<TaskResult> ExecuteDeliveryActionInternal(long accountId, long documentId,
        long? existingTaxReturnId)
    {
        try
        {
            var taxReturnId = existingTaxReturnId ??
                              await _documentActionsService.CreateTaxReturn(accountId, documentId);
            await _openInWebService.OpenTaxReturnPage(accountId, taxReturnId);
            return new TaskResult(true);
        }
        catch (RequestCancelledException ex)
        {
            _logger.Warn(ex, "Failed to execute delivery action", accountId, documentId);
            var additionalDescription =
                ex.Reason == RequestCancellationReason.ServerOffline ? Resources.OfflineErrorText : null;
            return TaskResult.Failed(Resources.UploadsHistoryTaxReturnOpenFailedNotification, additionalDescription);
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, "Failed to execute delivery action");
            return TaskResult.Failed(Resources.UploadsHistoryTaxReturnOpenFailedNotification);
        }
    }

    /// <summary>
    /// Starts the web action and hands its task to a loading notification; the catch only covers
    /// failures while starting it, because the internal task converts its own errors into failed
    /// results.
    /// </summary>
    private void ExecuteWebAction(WebActionType webActionType)
    {
        try
        {
            var monitoringTask = ExecuteWebActionInternal(webActionType);

            var loadingMessage = Resources.UploadsHistoryRedirectingToWebNotificationTxt;
            var successText = Resources.UploadsHistoryRedirectToWebSuccessNotificationTxt;
            _appNotificationService.ShowLoadingNotification(
                loadingMessage,
                () => monitoringTask,
                successText
            );
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to execute web action");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }
    }

    /// <summary>
    /// Runs the open-in-web request and maps cancellations and errors to failed results whose text
    /// depends on the action type and the error message.
    /// </summary>
    private async Task<TaskResult> ExecuteWebActionInternal(WebActionType webActionType)
    {
        try
        {
            await _openInWebService.ExecuteOpenInWeb(AccountId, DocumentId, ParentDirectory.Id, webActionType);
        }
        catch (RequestCancelledException ex)
        {
            _logger.Warn(ex, "Web action failed", AccountId, DocumentId, ParentDirectory.Id, webActionType);
            var executeWebError = WebActionErrors.GetDescription(webActionType, ex.Message);
            var additionalDescription =
                ex.Reason == RequestCancellationReason.ServerOffline ? Resources.OfflineErrorText : null;
            return TaskResult.Failed(executeWebError, additionalDescription);
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, "Web action failed", AccountId, DocumentId, ParentDirectory.Id, webActionType);
            // General exceptions use their display message, while cancellations use their raw
            // Message.
            var executeWebError = WebActionErrors.GetDescription(webActionType, ex.GetDisplayMessage());
            return TaskResult.Failed(executeWebError);
        }

        return TaskResult.Success();
    }

    /// <summary>
    /// Only enqueues the request on a pool thread; the status shown in the row changes later
    /// through the queue's Changed event.
    /// </summary>
    private async Task SendNotificationAsync()
    {
        try
        {
            await Task.Run(() => _clientNotificationQueue.Enqueue(AccountId, DocumentId));
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Failed to queue the client notification", AccountId, DocumentId);
            _appNotificationService.ShowErrorNotification(Resources.UploadsHistorySendNotificationErrorTxt);
        }
    }

    private void DeleteUpload()
    {
        // Runs on confirmation; the delete starts on the thread pool and is not awaited, so the UI
        // thread never blocks on the connection wait.
        Action confirmAction = () => Task.Run(DeleteFromDriveAsync);

        // The header names the file by FullName, filled in through the resource's format
        // placeholder.
        var deleteNotificationHeader = string.Format(Resources.UploadsHistoryDeleteUploadHeader, FullName);
        var deleteNotificationDescription = Resources.UploadsHistoryDeleteUploadDescription;
        var confirmButtonText = Resources.UploadsHistoryDeleteUploadConfirmText;
        var cancelButtonText = Resources.UploadsHistoryDeleteUploadCancelText;
        _appNotificationService.ShowConfirmationNotification(deleteNotificationHeader, deleteNotificationDescription, confirmAction, confirmButtonText, cancelButtonText);
    }

    /// <summary>
    /// Runs the delete and then reports its result; DeleteDocumentAsync does not throw, so the
    /// catch mainly covers the notification step.
    /// </summary>
    private async Task DeleteFromDriveAsync()
    {
        try
        {
            var result = await DeleteDocumentAsync();
            // Notifications are shown on the UI thread because this method runs on the thread
            // pool.
            _uiDispatcher.Invoke(() => ShowDeleteResultNotification(result));
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Failed to report the delete result", AccountId, DocumentId);
        }
    }

    /// <summary>
    /// Deleted gives success, NotFound gives an info message that the file was already gone, and
    /// every other result, including Failed, gives an error.
    /// </summary>
    private void ShowDeleteResultNotification(DriveEntryDeleteResult result)
    {
        switch (result)
        {
            case DriveEntryDeleteResult.Deleted:
                _appNotificationService.ShowSuccessNotification(string.Format(Resources.UploadsHistoryFileDeletedNotificationTxt, FullName));
                break;
            case DriveEntryDeleteResult.NotFound:
                _appNotificationService.ShowInfoNotification(string.Format(Resources.UploadsHistoryFileAlreadyDeletedNotificationTxt, FullName));
                break;
            default:
                _appNotificationService.ShowErrorNotification(Resources.UploadsHistoryFileDeleteErrorNotificationTxt);
                break;
        }
    }

    private async Task OpenFileAsync()
    {
        try
        {
            // The in-progress message appears before the call, because opening the document can
            // take a while.
            _appNotificationService.ShowInfoNotification(Resources.UploadsHistoryOpenFileInProgressNotificationText);

            bool isOpened = await _driveExplorerService.OpenDocument(AccountId, ParentDirectory.Id, DocumentId);

            // A false result and an exception both end in the same log message and error
            // notification.
            if (!isOpened)
            {
                _logger.Warn($"Failed to open document. AccountId: {AccountId}, DirectoryId: {ParentDirectory.Id}, DocumentId: {DocumentId}.");

                _appNotificationService.ShowErrorNotification(Resources.UploadsHistoryOpenFileErrorNotificationText);
            }
        }
        catch (Exception e)
        {
            _logger.Warn(e, $"Failed to open document. AccountId: {AccountId}, DirectoryId: {ParentDirectory.Id}, DocumentId: {DocumentId}.");

            _appNotificationService.ShowErrorNotification(Resources.UploadsHistoryOpenFileErrorNotificationText);
        }
    }

    private async Task OpenLocationAsync()
    {
        try
        {
            _appNotificationService.ShowInfoNotification(Resources.UploadsHistoryOpenLocationInProgressNotificationText);

            bool isOpened;
            // Without a valid document id only the parent directory can be shown, so its location
            // is opened instead of the document's.
            if (!IsValidDocId)
            {
                isOpened = await _driveExplorerService.OpenDirectoryLocation(AccountId, ParentDirectory.Id);
            }
            else
            {
                isOpened = await _driveExplorerService.OpenDocumentLocation(AccountId, ParentDirectory.Id, DocumentId);
            }

            if (!isOpened)
            {
                _logger.Warn($"Failed to open document location. AccountId: {AccountId}, DirectoryId: {ParentDirectory.Id}, DocumentId: {DocumentId}.");

                _appNotificationService.ShowErrorNotification(Resources.UploadsHistoryOpenLocationErrorNotificationText);
            }
        }
        catch (Exception e)
        {
            _logger.Warn(e, $"Failed to open document location. AccountId: {AccountId}, DirectoryId: {ParentDirectory.Id}, DocumentId: {DocumentId}.");

            _appNotificationService.ShowErrorNotification(Resources.UploadsHistoryOpenLocationErrorNotificationText);
        }
    }
}
