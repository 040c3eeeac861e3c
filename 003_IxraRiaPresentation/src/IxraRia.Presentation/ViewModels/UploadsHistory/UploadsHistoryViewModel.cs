/*
 * Keeps a capped, newest-first list of upload rows in step with the upload history service, and
 * runs selection, bulk delivery and bulk delete over those rows. After InitAsync subscribes to the
 * service, drive and event bus, service events are marshalled onto the UI dispatcher, where they
 * add, update, replace or remove rows in Uploads. The collection-changed handler attaches or
 * detaches the per-row PropertyChanged handler and disposes departing rows, so every list mutation
 * funnels through it. Rows under deletion leave Uploads but stay alive in _rowsBeingDeleted until
 * the server confirms or fails the removal. RefreshSelectionState recomputes all selection-derived
 * flags after any row or selection change, and Dispose detaches everything that InitAsync
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using ReactiveUI;
using System.Windows.Input;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common;
using IxraRia.Common.EventBus;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Events.Drive;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Presentation.Data;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using IxraRia.Core.Domain.Specifications.DocumentActions;
using IxraRia.Drive.Application.Services.Drive;

namespace IxraRia.Presentation.ViewModels.UploadsHistory;

public class UploadsHistoryViewModel : ViewModelBase, IActivatableViewModel, IDisposable
{
    /// <summary>
    /// Cap on rows shown in Uploads; inserts trim back to it from the oldest end, and hidden rows
    /// awaiting deletion are not counted against it.
    /// </summary>
    public const int MaxHistoryItemsCount = 50;

    // Validation errors that should not trigger the window to open
    // EMPTY_FILE = When uploading many files in Document Manager - Cannot upload empty files
    private static readonly HashSet<string> IgnoreUploadValidationErrors = new()
    {
        "EMPTY_FILE",
    };

    private readonly IDispatcher _uiDispatcher;
    private readonly INavigationService _navigationService;
    private readonly IUploadPreparationController _uploadPreparationController;
    private readonly IUploadHistoryService _uploadHistoryService;
    private readonly IDriveService _driveService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly IUploadViewModelFactory _uploadViewModelFactory;
    private readonly IApplicationWindowController _windowController;
    private readonly IEventBus _eventBus;
    private readonly IApplicationFeatureService _applicationFeatureService;
    private readonly IOpenInWebService _openInWebService;
    private readonly INetworkStatusService _networkStatusService;
    private readonly IDriveEntryActionsService _driveEntryActionsService;
    private readonly ISessionPauseState _sessionPauseState;
    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// Rows hidden from the list while their server side removal is in progress. Once removal
    /// succeeds they are released, in case a removal failed they reappear in the list at their
    /// place by creation time.
    /// </summary>
    private readonly Dictionary<Guid, UploadViewModel> _rowsBeingDeleted = new();
    private SyncUploadHistoryState _syncState = SyncUploadHistoryState.Idle;
    /// <summary>
    /// Tri-state: false when nothing is selected, true when every selectable row is selected, null
    /// for a partial selection.
    /// </summary>
    private bool? _isAllSelected = false;
    private bool _isDisposed;
    private bool _isInitialized;
    private bool _isHistoryDisabled;
    private int _selectedCount;
    /// <summary>
    /// Set once in InitAsync from the feature service and not changed afterwards in this class.
    /// </summary>
    private bool _isBulkDeliveryVisible;
    private bool _canExecuteBulkDelivery;
    private bool _canExecuteBulkDelete;
    /// <summary>
    /// Cached result of the last RefreshSelectionState scan, so CanToggleSelectAll is raised only
    /// when it flips.
    /// </summary>
    private bool _hasSelectableUploads;
    /// <summary>
    /// Starts with the disabled tooltip, which matches the empty selection that exists before the
    /// first refresh.
    /// </summary>
    private string _bulkDeliveryTooltip = Resources.UploadsHistoryBulkDeliveryDisabledTooltip;
    
    public ViewModelActivator Activator { get; } = new();

    public UploadsHistoryViewModel(
        IDispatcher uiDispatcher,
        INavigationService navigationService,
        IUploadPreparationController uploadPreparationController,
        IUploadHistoryService uploadHistoryService,
        IDriveService driveService,
        IAppNotificationService appNotificationService,
        IUploadViewModelFactory uploadViewModelFactory,
        IApplicationWindowController windowController,
        IEventBus eventBus,
        IApplicationFeatureService applicationFeatureService,
        ISessionPauseState sessionPauseState,
        IOpenInWebService openInWebService,
        INetworkStatusService networkStatusService,
        IDriveEntryActionsService driveEntryActionsService)
    {
        _uiDispatcher = uiDispatcher;
        _navigationService = navigationService;
        _uploadPreparationController = uploadPreparationController;
        _uploadHistoryService = uploadHistoryService;
        _driveService = driveService;
        _appNotificationService = appNotificationService;
        _uploadViewModelFactory = uploadViewModelFactory;
        _windowController = windowController;
        _eventBus = eventBus;
        _applicationFeatureService = applicationFeatureService;
        _sessionPauseState = sessionPauseState;
        _openInWebService = openInWebService;
        _networkStatusService = networkStatusService;
        _driveEntryActionsService = driveEntryActionsService;
        // Commands are built before Uploads is assigned, but none of their delegates touch the
        // list until they are executed.
        AddUploadCommand = ReactiveCommand.Create(AddUploads);
        SyncUploadsCommand = ReactiveCommand.CreateFromTask(SyncUploads);
        ToggleSelectAllCommand = ReactiveCommand.Create(ToggleSelectAll);
        BulkDeliveryCommand = ReactiveCommand.CreateFromTask(ExecuteBulkDeliveryAsync);
        BulkDeleteCommand = ReactiveCommand.Create(ExecuteBulkDelete);
        ResumeSessionCommand = ReactiveCommand.CreateFromTask(_sessionPauseState.ResumeAsync);
        Uploads = new ObservableCollection<UploadViewModel>();
        
        // The pause handler is attached on each activation and detached on deactivation through
        // the disposables; the immediate call pushes the current pause state to the view because
        // it may have changed while the view was inactive.
        this.WhenActivated(disposables =>
        {
            _sessionPauseState.IsPausedChanged += OnIsSessionPausedChanged;
            Disposable.Create(() => _sessionPauseState.IsPausedChanged -= OnIsSessionPausedChanged).DisposeWith(disposables);
            OnIsSessionPausedChanged();
        });
    }

    public ReactiveCommand<Unit, Unit> AddUploadCommand { get; }
    public ReactiveCommand<Unit, Unit> SyncUploadsCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleSelectAllCommand { get; }
    public ReactiveCommand<Unit, Unit> BulkDeliveryCommand { get; }
    public ReactiveCommand<Unit, Unit> BulkDeleteCommand { get; }
    public ICommand ResumeSessionCommand { get; }
    public bool IsSessionPaused => _sessionPauseState.IsPaused;

    public ObservableCollection<UploadViewModel> Uploads { get; }

    public int SelectedCount
    {
        get => _selectedCount;
        private set
        {
            // HasSelection is only re-raised when the count crosses zero, e.g. 0 to 3 raises it
            // but 3 to 4 does not.
            var hadSelection = HasSelection;
            this.RaiseAndSetIfChanged(ref _selectedCount, value);
            if (hadSelection != HasSelection)
            {
                // HasSelection mirrors SelectedCount and is not a separate stored value
                this.RaisePropertyChanged(nameof(HasSelection));
                this.RaisePropertyChanged(nameof(CanToggleSelectAll));
            }
        }
    }

    public bool HasSelection => SelectedCount > 0;

    public bool? IsAllSelected
    {
        get => _isAllSelected;
        private set => this.RaiseAndSetIfChanged(ref _isAllSelected, value);
    }

    /// <summary>
    /// Builds a new list on every read, so callers get a snapshot that later selection changes do
    /// not touch.
    /// </summary>
    public IReadOnlyList<UploadViewModel> SelectedUploads => Uploads.Where(u => u.IsSelectable && u.IsSelected).ToList();

    public bool IsBulkDeliveryVisible
    {
        get => _isBulkDeliveryVisible;
        private set => this.RaiseAndSetIfChanged(ref _isBulkDeliveryVisible, value);
    }

    public bool CanExecuteBulkDelivery
    {
        get => _canExecuteBulkDelivery;
        private set => this.RaiseAndSetIfChanged(ref _canExecuteBulkDelivery, value);
    }

    public string BulkDeliveryTooltip
    {
        get => _bulkDeliveryTooltip;
        private set => this.RaiseAndSetIfChanged(ref _bulkDeliveryTooltip, value);
    }

    public bool CanExecuteBulkDelete
    {
        get => _canExecuteBulkDelete;
        private set => this.RaiseAndSetIfChanged(ref _canExecuteBulkDelete, value);
    }

    public bool IsHistoryDisabled
    {
        get => _isHistoryDisabled;
        private set
        {
            // The early return keeps the extra CanToggleSelectAll notification and the selection
            // refresh from running when the drive state is reposted unchanged.
            if (_isHistoryDisabled == value)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _isHistoryDisabled, value);
            // CanToggleSelectAll depends on IsHistoryDisabled - notify it so UI whatever is bound to is getting updated properly
            this.RaisePropertyChanged(nameof(CanToggleSelectAll));
            // Bulk delivery visibility depends on IsHistoryDisabled - refresh the aggregated state
            RefreshSelectionState();
        }
    }

    /// <summary>
    /// Equivalent to (!IsHistoryDisabled &amp;&amp; _hasSelectableUploads) || HasSelection; with
    /// history disabled the toggle stays enabled while anything is selected, so the user can still
    /// clear that selection.
    /// </summary>
    public bool CanToggleSelectAll => !(IsHistoryDisabled || !_hasSelectableUploads) || HasSelection;
        
    public bool IsInitialized
    {
        get => _isInitialized;
        private set => this.RaiseAndSetIfChanged(ref _isInitialized, value);
    }
        
    public SyncUploadHistoryState SyncState
    {
        get => _syncState;
        private set => this.RaiseAndSetIfChanged(ref _syncState, value);
    }

    /// <summary>Rows that left the list but whose server side removal is not finished yet</summary>
    internal IReadOnlyCollection<Guid> JobsAwaitingDeletion => _rowsBeingDeleted.Keys;

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        // Detached first so the disposals below do not run back through the collection handler.
        Uploads.CollectionChanged -= OnUploadsOnCollectionChanged;
        foreach (var uploadViewModel in Uploads)
        {
            uploadViewModel.PropertyChanged -= OnUploadPropertyChanged;
            uploadViewModel.Dispose();
        }
        // Hidden rows are not in Uploads, so they have to be detached and disposed separately.
        foreach (var hiddenRow in _rowsBeingDeleted.Values)
        {
            hiddenRow.PropertyChanged -= OnUploadPropertyChanged;
            hiddenRow.Dispose();
        }
        _rowsBeingDeleted.Clear();

        _driveService.DriveStateChanged -= OnDriveStateChanged;
        _uploadHistoryService.NewJobRegistered -= OnUploadHistoryNewJobRegistered;
        _uploadHistoryService.JobUpdated -= OnUploadHistoryJobUpdated;
        _uploadHistoryService.JobsUpdated -= OnUploadHistoryJobsUpdated;
        _uploadHistoryService.JobsRemoved -= OnUploadHistoryJobsRemoved;
        
        // Progress handlers are attached to job objects rather than rows, so every job the service
        // still holds is detached, including those never shown.
        var allJobs = _uploadHistoryService.GetUploadHistory();
        foreach (var uploadJob in allJobs)
        {
            uploadJob.ProgressChanged -= OnUploadJobProgressChanged;
        }
        
        _eventBus.Unsubscribe<DriveUploadValidationFailed>(OnDriveUploadValidationFailed);
    }

    public async Task InitAsync()
    {
        // IsInitialized is set in finally, so a second call throws even if the first one failed.
        if (IsInitialized)
        {
            throw new InvalidOperationException("Already Initialized");
        }

        // Yields so the caller regains control before any initialization work runs.
        await Task.Yield();
        try
        {
            await _applicationFeatureService.EnsureInitialized();
            // The feature service has to be initialized before this read, which is why it is
            // awaited first.
            IsBulkDeliveryVisible = _applicationFeatureService.IsFeatureEnabled(ApplicationFeatures.TaxReturnDelivery);

            // Handlers are attached before the history is loaded; a job registered during loading
            // then reaches AddUploadJob, which turns an already listed job into an update instead
            // of a duplicate row.
            Uploads.CollectionChanged += OnUploadsOnCollectionChanged;
            _driveService.DriveStateChanged += OnDriveStateChanged;
            _uploadHistoryService.NewJobRegistered += OnUploadHistoryNewJobRegistered;
            _uploadHistoryService.JobUpdated += OnUploadHistoryJobUpdated;
            _uploadHistoryService.JobsUpdated += OnUploadHistoryJobsUpdated;
            _uploadHistoryService.JobsRemoved += OnUploadHistoryJobsRemoved;
            
            _eventBus.Subscribe<DriveUploadValidationFailed>(OnDriveUploadValidationFailed);

            // Posts the drive check to the UI thread; IsHistoryDisabled may therefore be set after
            // this method continues.
            ProcessDriveState();

            await LoadUploadHistoryAsync();
        }
        catch (Exception e)
        {
            _logger.LogGenericException(e, "Failed to initialize Uploads History");
            throw;
        }
        finally
        {
            IsInitialized = true;
        }
    }

    public async Task AddUploadsFromDroppedFiles(IReadOnlyCollection<string> filePaths)
    {
        try
        {
            // Failures are reported as a notification instead of propagating to the drop handler
            // that called this.
            await _uploadPreparationController.AddDroppedPathsAsync(filePaths);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to add dropped uploads");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match decides the text: a selection spanning two
    /// clients that also has an unsupported format shows the multiple-clients tooltip. The final
    /// eligibility check catches rows that pass the specific checks yet are still not eligible.
    /// </summary>
    private static string GetBulkDeliveryTooltip(IReadOnlyList<UploadViewModel> selected, bool isHistoryDisabled)
    {
        if (isHistoryDisabled || selected.Count == 0)
        {
            return Resources.UploadsHistoryBulkDeliveryDisabledTooltip;
        }
        if (selected.Select(u => u.AccountId).Distinct().Count() > 1)
        {
            return Resources.UploadsHistoryBulkDeliveryMultipleClientsTooltip;
        }
        if (selected.Any(u => !u.IsDeliveryFormatSupported))
        {
            return Resources.UploadsHistoryBulkDeliveryPdfOnlyTooltip;
        }
        if (selected.Any(u => !u.IsDeliveryStateEligible))
        {
            return Resources.UploadsHistoryBulkDeliveryAlreadyDeliveredTooltip;
        }
        if (selected.Any(u => !u.IsDeliveryEligible))
        {
            return Resources.UploadsHistoryBulkDeliveryDisabledTooltip;
        }

        return Resources.UploadsHistoryBulkDeliveryButtonTooltip;
    }

    private async Task ExecuteBulkDeliveryAsync()
    {
        try
        {
            // Guards against invocation while the aggregated state says delivery is not allowed.
            if (!CanExecuteBulkDelivery)
            {
                return;
            }

            // Only finished uploads carry the document ids needed for delivery.
            var deliveryUploads = SelectedUploads.OfType<FinishedUploadViewModel>().ToList();
            if (deliveryUploads.Count == 0)
            {
                return;
            }

            // The first row's account stands for all of them, because CanExecuteBulkDelivery was
            // only true when every selected row shared one account.
            var accountId = deliveryUploads[0].AccountId;
            var jobIds = deliveryUploads.Select(u => u.UploadJobId).ToList();
            var documentIds = deliveryUploads.Select(u => u.DocumentId).ToList();

            // Re-read the jobs before the web session is opened - the delivery state of any selected
            // upload may have changed since the selection was evaluated
            var refreshed = await _uploadHistoryService.UpdateHistoryAsync();
            if (!refreshed)
            {
                _appNotificationService.ShowErrorNotification(Resources.UploadsHistoryBulkDeliveryCheckFailed);
                return;
            }

            // GetJob results that are missing or not UploadJob instances are dropped by OfType, so
            // a shorter list means at least one selected job is no longer available.
            var refreshedJobs = jobIds.Select(_uploadHistoryService.GetJob).OfType<UploadJob>().ToList();
            if (refreshedJobs.Count != jobIds.Count)
            {
                _appNotificationService.ShowErrorNotification(Resources.UploadsHistorySomeFilesUnavailable);
                return;
            }

            // Delivery is refused as a whole if any single document has already been delivered.
            if (refreshedJobs.Any(job => TaxReturnDeliveryAvailability.IsDeliveredToClient(job.UploadedDocument)))
            {
                _appNotificationService.ShowErrorNotification(Resources.UploadsHistorySomeFilesAlreadyDelivered);
                return;
            }

            // The open call is started before the loading notification is shown, and the
            // notification receives the already running task to await and report.
            var openTask = Task.Run(() => OpenMultiDocDeliveryAsync(accountId, documentIds));

            await _appNotificationService.ShowLoadingNotification(
                Resources.UploadsHistoryRedirectingToWebNotificationTxt,
                () => openTask,
                Resources.UploadsHistoryRedirectToWebSuccessNotificationTxt);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to execute bulk delivery");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }
    }

    private async Task<TaskResult> OpenMultiDocDeliveryAsync(long accountId, IReadOnlyCollection<long> documentIds)
    {
        try
        {
            // Exceptions are converted into a failed TaskResult, so the loading notification shows
            // its failure text rather than receiving an exception.
            await _openInWebService.OpenMultiDocDeliveryPageAsync(accountId, documentIds);
            return TaskResult.Success();
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Failed to open the multi document delivery page", accountId, documentIds.Count);
            return TaskResult.Failed(Resources.UploadsHistoryTaxReturnOpenFailedNotification);
        }
    }

    /// <summary>
    /// Opens the history window only for validation failures that do not already exist as a job;
    /// repeated events for the same failure stay silent.
    /// </summary>
    private void OnDriveUploadValidationFailed(DriveUploadValidationFailed e)
    {
        try
        {
            // Ignoring error - example cases:
            // EMPTY_FILE When uploading many files in Document Manager. Opening window is not a problem, this particular
            // error when uploading multiple files is annoying to user, so we just ignore it.
            if (IgnoreUploadValidationErrors.Contains(e.RestrictionType))
            {
                _logger.Debug("Ignoring validation error", e.DocumentName, e.RestrictionType);
                return;
            }
            
            // A failure is treated as already known when a job has a validation error with the
            // same restriction type for a drive upload from the same original path.
            var allJobs = _uploadHistoryService.GetAllJobs();
            var jobExists = allJobs.Any(j => 
                j.IsValidationError && 
                j.Source is DriveUpload driveUpload && 
                driveUpload.OriginalPath == e.NodePath && 
                j.ErrorInfo == e.RestrictionType);
            
            if (!jobExists)
            {
                _logger.Info("New validation error detected - showing Document History window",
                    e.DocumentName, e.RestrictionType);
                _windowController.Show();
            }
            else
            {
                _logger.Debug("Validation error update for existing job - window not shown",
                    e.DocumentName, e.RestrictionType);
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to process validation failure event", e);
        }
    }

    private void OnUploadsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // All list mutations must happen on the UI thread; this throws otherwise.
        _uiDispatcher.VerifyAccess();

        if (args.OldItems != null)
        {
            foreach (var item in args.OldItems)
            {
                // Rows removed while their deletion is in progress stay alive until the server side removal completes
                if (item is UploadViewModel rowBeingDeleted && _rowsBeingDeleted.ContainsKey(rowBeingDeleted.UploadJobId))
                {
                    continue;
                }
                
                if (item is UploadViewModel uploadViewModel)
                {
                    uploadViewModel.PropertyChanged -= OnUploadPropertyChanged;
                }
                
                // Rows leaving the list by removal, replacement or trimming are disposed here.
                if (item is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }
        
        if (args.NewItems != null)
        {
            foreach (var item in args.NewItems)
            {
                if (item is UploadViewModel uploadViewModel)
                {
                    // Detaching first keeps a single subscription when a row that is still
                    // subscribed, such as a restored hidden row, is inserted again.
                    uploadViewModel.PropertyChanged -= OnUploadPropertyChanged;
                    uploadViewModel.PropertyChanged += OnUploadPropertyChanged;
                }
            }
        }

        // Any add, remove or replace can change the selectable and selected counts.
        RefreshSelectionState();
    }
    
    private void OnUploadPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // IsDeleting turning true hides the row; turning false restores it. The restore is a no-op
        // for rows that were never hidden.
        if (args.PropertyName == nameof(UploadViewModel.IsDeleting) && sender is UploadViewModel uploadViewModel)
        {
            if (uploadViewModel.IsDeleting)
            {
                HideRowBeingDeleted(uploadViewModel);
            }
            else
            {
                RestoreRowAfterFailedDeletion(uploadViewModel);
            }
        }

        if (args.PropertyName == nameof(UploadViewModel.HasLeftHistory) &&
            sender is UploadViewModel expiredViewModel && expiredViewModel.HasLeftHistory)
        {
            // A row that has left the history while hidden is released for good.
            ReleaseHiddenRow(expiredViewModel.UploadJobId);
        }
        
        // Selection is aggregated by the bulk commands, so refresh it when a selection state changes
        if (args.PropertyName is nameof(UploadViewModel.IsSelected) or nameof(UploadViewModel.IsSelectable))
        {
            RefreshSelectionState();
        }
    }

    /// <summary>
    /// Hides a row while its server side removal is in progress. The row stays invisible until it is either released as deleted
    /// or restored into the list when removal failed.
    /// </summary>
    private void HideRowBeingDeleted(UploadViewModel row)
    {
        _uiDispatcher.VerifyAccess();

        // A row no longer in the list, for example one already replaced, is not hidden or tracked.
        var index = Uploads.IndexOf(row);
        if (index == -1)
        {
            return;
        }

        // Another row of the same job is already hidden - release it
        if (_rowsBeingDeleted.TryGetValue(row.UploadJobId, out var existingHiddenRow) && !ReferenceEquals(existingHiddenRow, row))
        {
            _logger.Warn("Releasing a row superseded while it was being deleted", row.UploadJobId);
            existingHiddenRow.PropertyChanged -= OnUploadPropertyChanged;
            existingHiddenRow.Dispose();
        }

        // Must precede RemoveAt, otherwise the collection handler would detach and dispose the
        // row.
        _rowsBeingDeleted[row.UploadJobId] = row;
        Uploads.RemoveAt(index);
    }

    /// <summary>
    /// Puts a row back after its server side removal failed.
    /// </summary>
    private void RestoreRowAfterFailedDeletion(UploadViewModel row)
    {
        _uiDispatcher.VerifyAccess();

        // History update may have released the row in the meantime, in that case it is already gone for good
        if (!_rowsBeingDeleted.Remove(row.UploadJobId))
        {
            return;
        }

        // The job got listed again with another row in the meantime - drop this one
        if (Uploads.Any(u => u.UploadJobId == row.UploadJobId))
        {
            _logger.Warn("Dropping a row whose job was listed again while it was being deleted", row.UploadJobId);
            row.PropertyChanged -= OnUploadPropertyChanged;
            row.Dispose();
            return;
        }

        // With 50 rows already listed the insert makes 51, and the trim drops the oldest row,
        // which can be the restored row itself when it is the oldest.
        Uploads.Insert(FindPlaceInOrder(row), row);
        TrimUploadsList(MaxHistoryItemsCount);
    }

    /// <summary>
    /// Releases a hidden row once its server side removal is confirmed. Nothing is pushed into the
    /// list in this case.
    /// </summary>
    private bool ReleaseHiddenRow(Guid uploadJobId)
    {
        _uiDispatcher.VerifyAccess();

        // Returns false when no row is hidden for the job, letting RemoveUploadJob fall through to
        // removing a listed row.
        if (!_rowsBeingDeleted.Remove(uploadJobId, out var hiddenRow))
        {
            return false;
        }
        
        hiddenRow.PropertyChanged -= OnUploadPropertyChanged;
        hiddenRow.Dispose();
        return true;
    }

    /// <summary>
    /// Finds where a row belongs in a list sorted by creation time, newest first.
    /// </summary>
    private int FindPlaceInOrder(UploadViewModel row)
    {
        // Returns the first index holding a strictly older row; with times 10, 8, 5 a row created
        // at 8 goes to index 2, after the existing row with the same time.
        for (var i = 0; i < Uploads.Count; i++)
        {
            if (Uploads[i].UploadCreatedAt < row.UploadCreatedAt)
            {
                return i;
            }
        }

        // No older row exists, so the row goes to the end.
        return Uploads.Count;
    }

    private void RefreshSelectionState()
    {
        // Only selectable rows count, so a selected row that became unselectable is excluded from
        // every flag below.
        var selectableCount = 0;
        var selected = new List<UploadViewModel>();
        foreach (var upload in Uploads)
        {
            if (!upload.IsSelectable)
            {
                continue;
            }
            selectableCount++;
            if (upload.IsSelected)
            {
                selected.Add(upload);
            }
        }

        // Set before the toggle check below, so HasSelection is already current when
        // CanToggleSelectAll is evaluated.
        SelectedCount = selected.Count;

        // CanToggleSelectAll depends on whether selectable rows are present: raise it only when
        // that actually changes, the UI updates on every raised change
        var hasSelectableUploads = selectableCount > 0;
        if (_hasSelectableUploads != hasSelectableUploads)
        {
            _hasSelectableUploads = hasSelectableUploads;
            this.RaisePropertyChanged(nameof(CanToggleSelectAll));
        }

        // For example, 5 selectable rows with 2 selected gives null, 5 selected gives true, and
        // none gives false.
        if (selected.Count == 0)
        {
            IsAllSelected = false;
        }
        else if (selected.Count == selectableCount)
        {
            IsAllSelected = true;
        }
        else
        {
            IsAllSelected = null;
        }

        var allDeliveryEligible = selected.Count > 0 && selected.All(u => u.IsDeliveryEligible);
        // Delivery is possible only when every selected upload belongs to one client
        var sameClient = selected.Select(u => u.AccountId).Distinct().Count() == 1;
        CanExecuteBulkDelivery = !IsHistoryDisabled && allDeliveryEligible && sameClient;
        BulkDeliveryTooltip = GetBulkDeliveryTooltip(selected, IsHistoryDisabled);

        // Nothing can be deleted while the history is read only, and Delete confirms itself for a single
        // upload too, so it is allowed only when plain Delete would be allowed for every selected upload
        CanExecuteBulkDelete = !IsHistoryDisabled && selected.Count > 0 && selected.All(u => u.CanDelete);
    }

    /// <summary>
    /// Asks for confirmation first; deletion starts only when the confirmation callback runs.
    /// </summary>
    private void ExecuteBulkDelete()
    {
        if (!CanExecuteBulkDelete)
        {
            return;
        }

        var selected = FindDeletableSelection();
        if (selected.Count == 0)
        {
            return;
        }

        // Remembers which jobs the prompt asked about, so rows selected after the prompt was shown
        // are not deleted by it.
        var askedJobIds = selected.Select(u => u.UploadJobId).ToHashSet();

        Action onAccepted = () =>
        {
            // Confirm may arrive much later - whatever got deleted in the meantime by plain Delete is not deleted again
            var confirmedUploads = FindDeletableSelection().Where(u => askedJobIds.Contains(u.UploadJobId)).ToList();
            if (confirmedUploads.Count == 0)
            {
                return;
            }

            foreach (var upload in confirmedUploads)
            {
                // Each row is marked before the background work starts.
                upload.MarkAsDeleting();
            }

            // Runs without awaiting; DeleteSelectedAsync catches and logs its own exceptions.
            _ = Task.Run(() => DeleteSelectedAsync(confirmedUploads));
        };

        // The wording depends on the count at prompt time, although the confirmed set may later be
        // smaller.
        var isSingleUpload = selected.Count == 1;
        var description = isSingleUpload
            ? string.Format(Resources.UploadsHistoryDeleteUploadHeader, selected[0].FullName)
            : string.Format(Resources.UploadsHistoryDeleteSelectedHeader, selected.Count);
        var detail = isSingleUpload
            ? Resources.UploadsHistoryDeleteUploadDescription
            : Resources.UploadsHistoryDeleteSelectedDescription;

        _appNotificationService.ShowConfirmationNotification(
            description,
            detail,
            onAccepted,
            Resources.UploadsHistoryDeleteUploadConfirmText,
            Resources.UploadsHistoryDeleteUploadCancelText);
    }

    /// <summary>
    /// Re-reads the selection at delete time - plain Delete can get a selected row closed in the meantime.
    /// </summary>
    private List<FinishedUploadViewModel> FindDeletableSelection()
    {
        // Only finished uploads that still allow Delete are returned, so rows removed or changed
        // since selection drop out.
        return SelectedUploads.OfType<FinishedUploadViewModel>().Where(u => u.CanDelete).ToList();
    }

    private async Task DeleteSelectedAsync(IReadOnlyList<FinishedUploadViewModel> uploadsToDelete)
    {
        try
        {
            var deletedCount = 0;

            // Waits up to the row type's timeout for a connection; without one, every upload is
            // completed as failed and deletedCount stays 0, so the error notification follows.
            if (_networkStatusService.WaitConnection(FinishedUploadViewModel.DeleteConnectionTimeout))
            {
                // One delete call per client
                foreach (var clientUploads in uploadsToDelete.GroupBy(u => u.AccountId))
                {
                    deletedCount += await DeleteClientUploadsAsync(clientUploads.Key, clientUploads.ToList());
                }
            }
            else
            {
                foreach (var upload in uploadsToDelete)
                {
                    upload.CompleteDeletion(DriveEntryDeleteResult.Failed);
                }
            }

            // The notification is shown on the UI thread, and skipped if the view model was
            // disposed while deletion ran.
            _uiDispatcher.Invoke(() =>
            {
                if (_isDisposed)
                {
                    return;
                }
                ShowBulkDeleteResultNotification(deletedCount, uploadsToDelete);
            });
        }
        catch (Exception e)
        {
            // Exceptions are logged and not rethrown, and no result notification is shown in that
            // case.
            _logger.Warn(e, "Failed to delete the selected uploads", uploadsToDelete.Count);
        }
    }

    private async Task<int> DeleteClientUploadsAsync(long accountId, IReadOnlyList<FinishedUploadViewModel> uploads)
    {
        var documentIds = uploads.Select(u => u.DocumentId).ToList();
        var results = await _driveEntryActionsService.DeleteDocumentsAsync(accountId, documentIds);

        var deletedCount = 0;
        foreach (var upload in uploads)
        {
            // A document missing from the results counts as failed.
            var result = results.GetValueOrDefault(upload.DocumentId, DriveEntryDeleteResult.Failed);
            upload.CompleteDeletion(result);

            // NotFound counts as deleted, since the document is gone either way; for three uploads
            // with results Deleted, NotFound and one missing, the count is 2.
            switch (result)
            {
                case DriveEntryDeleteResult.Deleted:
                case DriveEntryDeleteResult.NotFound:
                    deletedCount++;
                    break;
            }
        }

        return deletedCount;
    }

    private void ShowBulkDeleteResultNotification(int deletedCount, IReadOnlyList<FinishedUploadViewModel> uploadsToDelete)
    {
        var totalCount = uploadsToDelete.Count;
        var isSingleUpload = totalCount == 1;

        // Any shortfall gives an error; with 5 uploads and 3 deleted the error message receives 2
        // and 5.
        if (deletedCount == totalCount)
        {
            var message = isSingleUpload
                ? string.Format(Resources.UploadsHistoryFileDeletedNotificationTxt, uploadsToDelete[0].FullName)
                : string.Format(Resources.UploadsHistoryFilesDeletedNotificationTxt, deletedCount);
            _appNotificationService.ShowSuccessNotification(message);
        }
        else
        {
            var message = isSingleUpload
                ? Resources.UploadsHistoryFileDeleteErrorNotificationTxt
                : string.Format(Resources.UploadsHistoryFilesDeleteErrorNotificationTxt, totalCount - deletedCount, totalCount);
            _appNotificationService.ShowErrorNotification(message);
        }
    }

    private void ToggleSelectAll()
    {
        _uiDispatcher.VerifyAccess();
        // Only a state of none selected selects all; all selected or a partial selection clears
        // everything, and with history disabled the toggle can only clear.
        var selectAll = IsAllSelected == false && !IsHistoryDisabled;
        foreach (var upload in Uploads)
        {
            if (upload.IsSelectable)
            {
                // Each change raises IsSelected on the row, which refreshes the aggregated
                // selection through OnUploadPropertyChanged.
                upload.IsSelected = selectAll;
            }
        }
    }

    private void AddUploads()
    {
        try
        {
            _navigationService.GoToUploads();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to add uploads");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }
    }

    private async Task SyncUploads()
    {
        try
        {
            _uiDispatcher.VerifyAccess();
            // The state goes to Idle or Failed depending on the boolean result of the history
            // update.
            SyncState = SyncUploadHistoryState.InProgress;
            var result = await _uploadHistoryService.UpdateHistoryAsync();
            if (result)
            {
                SyncState = SyncUploadHistoryState.Idle;
                _appNotificationService.ShowSuccessNotification(Resources.SyncUploadsSuccessMessage);
            }
            else
            {
                SyncState = SyncUploadHistoryState.Failed;
                _appNotificationService.ShowErrorNotification(Resources.SyncUploadsFailedMessage);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to sync uploads");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }
    }

    private void OnDriveStateChanged(object? sender, EventArgs eventArgs)
    {
        ProcessDriveState();
    }

    /// <summary>
    /// Runs on the UI thread through Post, because the drive event may arrive on any thread and the
    /// setter refreshes selection state that reads Uploads.
    /// </summary>
    private void ProcessDriveState()
    {
        _uiDispatcher.Post(() =>
        {
            // The drive (018) has no read-only sync state: `|| DriveState is DriveConnectedState { SyncState: DriveSyncState.ReadOnly }`
            IsHistoryDisabled = _driveService.DriveState.State == DriveConnectionState.Disconnected;
        });
    }

    private async Task LoadUploadHistoryAsync()
    {
        // The list is rebuilt in one UI dispatcher call, so no other UI-thread update is
        // interleaved between the clear and the refill.
        await _uiDispatcher.InvokeAsync(() =>
        {
            ClearUploadsList();

            // Jobs arrive newest first, so appending each one keeps the list ordered newest first.
            foreach (var job in ReadNewestUnlistedJobs(MaxHistoryItemsCount))
            {
                AddUploadViewModelToEnd(CreateUploadViewModel(job));
            }
        });
    }

    private void OnUploadHistoryNewJobRegistered(object? sender, UploadJobEventArgs eventArgs)
    {
        // Invoke runs the handler synchronously on the UI thread before the event handler returns.
        _uiDispatcher.Invoke(() =>
        {
            AddUploadJob(eventArgs.UploadJob);
        });
    }

    private void OnUploadHistoryJobUpdated(object? sender, UploadJobEventArgs eventArgs)
    {
        _uiDispatcher.Invoke(() =>
        {
            UpdateUploadJob(eventArgs.UploadJob);
        });
    }

    private void OnUploadHistoryJobsUpdated(object? sender, UploadJobsEventArgs eventArgs)
    {
        // Post queues the work, so the view model may already be disposed by the time it runs.
        _uiDispatcher.Post(() =>
        {
            if (_isDisposed)
            {
                return;
            }

            var shownJobIds = Uploads.Select(x => x.UploadJobId).ToHashSet();
            foreach (var uploadJob in eventArgs.UploadJobs)
            {
                // Updates of jobs that are not shown are ignored - their rows are created once
                // a place in the list frees up
                if (shownJobIds.Contains(uploadJob.Id))
                {
                    // Batch updates never open the history window on failure.
                    UpdateUploadJob(uploadJob, showWindowOnFailure: false);
                }
            }
            
        });
    }

    private void OnUploadHistoryJobsRemoved(object? sender, UploadJobsEventArgs eventArgs)
    {
        _uiDispatcher.Post(() =>
        {
            // Removed jobs are not listened to anymore
            foreach (var uploadJob in eventArgs.UploadJobs)
            {
                uploadJob.ProgressChanged -= OnUploadJobProgressChanged;
            } 
            
            if (_isDisposed)
            {
                return;    
            }

            var shownJobIds = Uploads.Select(x => x.UploadJobId).ToHashSet();

            var removedAny = false;
            foreach (var uploadJob in eventArgs.UploadJobs)
            {
                // Hidden rows count as shown here, so their jobs are released instead of being
                // ignored.
                if (shownJobIds.Contains(uploadJob.Id) || _rowsBeingDeleted.ContainsKey(uploadJob.Id))
                {
                    RemoveUploadJob(uploadJob);
                    removedAny = true;
                }
            }

            // Removed rows freed place in a list of newest jobs only - older unshown jobs fill it up
            if (removedAny && Uploads.Count < MaxHistoryItemsCount)
            {
                FillFreedPlaces();
            }
        });
    }

    /// <summary>
    /// Tops the list back up after removed rows freed place in it, newest jobs first
    /// so no result depends on where the backing collection keeps its jobs.
    /// </summary>
    private void FillFreedPlaces()
    {
        _uiDispatcher.VerifyAccess();

        // Requests exactly the freed places, e.g. 47 rows listed means up to 3 new rows.
        foreach (var job in ReadNewestUnlistedJobs(MaxHistoryItemsCount - Uploads.Count))
        {
            // Each created row takes its place by creation time
            var row = CreateUploadViewModel(job);
            // Inserted by creation time, so older jobs read back can land in the middle of the
            // list.
            Uploads.Insert(FindPlaceInOrder(row), row);
        }
    }

    /// <summary>
    /// Reads up to given count of the newest jobs that are not shown in the list yet.
    /// Hidden rows that are being deleted count as shown.
    /// </summary>
    private List<UploadJob> ReadNewestUnlistedJobs(int count)
    {
        var shownJobIds = Uploads.Select(x => x.UploadJobId).ToHashSet();
        // Hidden rows are excluded as well, so a job under deletion does not come back as a second
        // row; a count of zero or less yields no jobs.
        return _uploadHistoryService.GetUploadHistory()
            .Where(x => !shownJobIds.Contains(x.Id) && !_rowsBeingDeleted.ContainsKey(x.Id))
            .OrderByDescending(x => x.CreatedAt)
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// The handler is invoked by the job, possibly off the UI thread, hence the synchronous
    /// dispatch.
    /// </summary>
    private void OnUploadJobProgressChanged(IUploadJob uploadJob)
    {
        _uiDispatcher.Invoke(() =>
        {
            UpdateUploadJob(uploadJob);
        });
    }

    private void AddUploadJob(IUploadJob uploadJob)
    {
        _uiDispatcher.VerifyAccess();
        // A job already listed, for example one loaded during InitAsync, is updated in place
        // instead of added twice.
        if (Uploads.All(u => u.UploadJobId != uploadJob.Id))
        {
            // Adding new job to the list
            AddUploadViewModelOnTop(CreateUploadViewModel(uploadJob));
        }
        else
        {
            UpdateUploadJob(uploadJob, showWindowOnFailure: false);
        }
        
        // If upload fails - open window
        if (uploadJob.Status == UploadJobStatus.Unsuccessful)
        {
            // A null ErrorInfo is treated as an empty string, which is not in the ignore set.
            if (uploadJob.IsValidationError && IgnoreUploadValidationErrors.Contains(uploadJob.ErrorInfo ?? string.Empty))
            {
                _logger.Debug("Upload failed - ignore validation error", uploadJob.FinalName, uploadJob.ErrorInfo);
            }
            else
            {
                _logger.Info("Upload failed - showing Document History window", uploadJob.FinalName);
                _windowController.Show();
            }
        }
    }

    private void UpdateUploadJob(IUploadJob uploadJob, bool showWindowOnFailure = true)
    {
        _uiDispatcher.VerifyAccess();

        // Hidden rows are not in Uploads, so updates for jobs under deletion are dropped here.
        var uploadViewModel = Uploads.FirstOrDefault(u => u.UploadJobId == uploadJob.Id);
        // Not shown jobs get their rows in FillFreedPlaces once a removed job frees up place in the list
        if (uploadViewModel == null)
        {
            return;
        }

        // Retried job - rebuild into new uploading state
        if (uploadJob.Status == UploadJobStatus.UploadingBlob && uploadViewModel is FailedUploadViewModel)
        {
            ReplaceUploadViewModel(uploadViewModel, CreateUploadViewModel(uploadJob));
        }
        else if (uploadJob.Status is UploadJobStatus.Finished or UploadJobStatus.Unsuccessful)
        {
            // The job is done: replace the view model and stop listening to its progress
            ReplaceUploadViewModel(uploadViewModel, CreateUploadViewModel(uploadJob));
            uploadJob.ProgressChanged -= OnUploadJobProgressChanged;
        }
        else if (uploadViewModel is UploadInProgressViewModel uploadInProgressViewModel)
        {
            // The existing row is refreshed in place, and detaching before attaching keeps exactly
            // one progress subscription.
            uploadInProgressViewModel.UpdateFromJob(uploadJob);
            uploadJob.ProgressChanged -= OnUploadJobProgressChanged;
            uploadJob.ProgressChanged += OnUploadJobProgressChanged;
        }
        
        // If upload fails - open window
        if (uploadViewModel is UploadInProgressViewModel && uploadJob.Status == UploadJobStatus.Unsuccessful && showWindowOnFailure)
        {
            _logger.Info("Upload transitioned to failed - showing Document History window", uploadJob.FinalName);
            _windowController.Show();
        }
        
        // Notifies bindings to the Uploads property itself in addition to the collection's own
        // events.
        this.RaisePropertyChanged(nameof(Uploads));
    }

    private void RemoveUploadJob(IUploadJob uploadJob)
    {
        _uiDispatcher.VerifyAccess();
        
        // Deletion in progress - release the row that was hidden for it
        if (ReleaseHiddenRow(uploadJob.Id))
        {
            return;
        }
        
        var uploadViewModel = Uploads.FirstOrDefault(u => u.UploadJobId == uploadJob.Id);
        if (uploadViewModel == null)
        {
            return;
        }

        RemoveUploadViewModel(uploadViewModel);
    }
        
    private UploadViewModel CreateUploadViewModel(IUploadJob uploadJob)
    {
        if (uploadJob.Status.IsOneOf(UploadJobStatus.New, UploadJobStatus.UploadingBlob, UploadJobStatus.CreatingDocument))
        {
            // We want to subscribe to progress change events to update progress
            uploadJob.ProgressChanged -= OnUploadJobProgressChanged;
            uploadJob.ProgressChanged += OnUploadJobProgressChanged;
        }

        // The factory picks the row type; this class later relies on that type to tell failed,
        // finished and in-progress rows apart.
        return _uploadViewModelFactory.CreateUploadViewModel(uploadJob);
    }

    private void AddUploadViewModelOnTop(UploadViewModel uploadViewModel)
    {
        _uiDispatcher.VerifyAccess();
        // Inserting at index 0 makes the new job the newest row.
        Uploads.Insert(0, uploadViewModel);
        TrimUploadsList(MaxHistoryItemsCount);
    }
    
    private void AddUploadViewModelToEnd(UploadViewModel uploadViewModel)
    {
        _uiDispatcher.VerifyAccess();
        // Used only when the list is built in newest-first order.
        Uploads.Add(uploadViewModel);
        TrimUploadsList(MaxHistoryItemsCount);
    }
    
    private void ReplaceUploadViewModel(UploadViewModel existingViewModel, UploadViewModel replacementViewModel)
    {
        _uiDispatcher.VerifyAccess();
        var index = Uploads.IndexOf(existingViewModel);
        if (index == -1)
        {
            return;
        }
        
        // Selection carries over only when the new row is selectable, e.g. a selected row replaced
        // by a row that cannot be selected ends up unselected.
        replacementViewModel.IsSelected = existingViewModel.IsSelected && replacementViewModel.IsSelectable;
        // The indexer raises a Replace change, so the collection handler disposes the old row and
        // subscribes the new one.
        Uploads[index] = replacementViewModel;
    }
    
    private void RemoveUploadViewModel(UploadViewModel uploadViewModel)
    {
        _uiDispatcher.VerifyAccess();
        Uploads.Remove(uploadViewModel);
    }

    private void TrimUploadsList(int maxUploadsCount)
    {
        _uiDispatcher.VerifyAccess();
        while (Uploads.Count > maxUploadsCount)
        {
            // Removes from the end, where the oldest rows sit.
            Uploads.RemoveAt(Uploads.Count - 1);
        }
    }

    private void ClearUploadsList()
    {
        _uiDispatcher.VerifyAccess();
        // Clear raises a Reset without OldItems, so the collection handler cannot dispose these
        // rows and it is done here.
        foreach (var uploadViewModel in Uploads)
        {
            uploadViewModel.PropertyChanged -= OnUploadPropertyChanged;
            uploadViewModel.Dispose();
        }

        Uploads.Clear();
    }

    private void OnIsSessionPausedChanged()
    {
        // IsSessionPaused is computed from the pause state, so its change has to be raised
        // manually.
        this.RaisePropertyChanged(nameof(IsSessionPaused));
    }
}
