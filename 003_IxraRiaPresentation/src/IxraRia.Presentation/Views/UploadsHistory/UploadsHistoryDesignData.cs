/*
 * Supplies upload view models and upload-history view models filled with sample data, built over
 * nested stub services so they can be constructed without the running application. Public static
 * properties call private factories that build a fresh instance on each read. The history factory
 * adds a finished row, an in-progress row and a failed row once the view model's InitAsync
 * completes. The row factories wrap a DesignUploadJob whose shared sample ids make the finished
 * row's document sit inside the stub directory. The nested stubs return fixed success values,
 * empty collections or completed tasks, and their events discard handlers, so none of them ever
 * raises anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Application.ApplicationState;
using IxraRia.Common.EventBus;
using IxraRia.Core.Domain.Entities;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Presentation.Data;
using IxraRia.Presentation.DesignTime;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.ViewModels;
using IxraRia.Presentation.ViewModels.UploadsHistory;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.UseCases;

namespace IxraRia.Presentation.Views.UploadsHistory;

public static class UploadsHistoryDesignData
{
    /// <summary>
    /// Shared ids tie the samples together: the finished document's ParentId and the stub job's
    /// Directory.Id both use SampleDirectoryId, and both carry SampleAccountId.
    /// </summary>
    const long SampleAccountId = 1;
    const long SampleDirectoryId = 10;
    const long SampleDocumentId = 77;

    /// <summary>
    /// Expression-bodied getters run the factory on every read, so two reads of the same property
    /// return two separate view models with new job Guids.
    /// </summary>
    public static FinishedUploadViewModel FinishedUpload => CreateFinishedUpload();
    public static FailedUploadViewModel FailedUpload => CreateFailedUpload();
    public static UploadInProgressViewModel UploadInProgress => CreateUploadInProgress();
    public static UploadsHistoryViewModel History => CreateHistory(true);
    public static UploadsHistoryViewModel HistoryWithSelection => CreateHistory(true, true);
    public static UploadsHistoryViewModel EmptyHistory => CreateHistory(false);

    /// <summary>
    /// selectFirstRow only matters when withRows is true, because FillAsync returns before any row
    /// exists otherwise.
    /// </summary>
    static UploadsHistoryViewModel CreateHistory(bool withRows, bool selectFirstRow = false)
    {
        // Every dependency is a stateless stub except SessionPauseState, which is a real instance
        // over its own stubs, so separate stub instances here share nothing.
        var viewModel = new UploadsHistoryViewModel(
            new DesignSynchronousDispatcher(),
            new DesignNavigationService(),
            new DesignUploadPreparationController(),
            new DesignUploadHistoryService(),
            new DesignDriveService(),
            new DesignAppNotificationService(),
            new DesignUploadViewModelFactory(),
            new DesignApplicationWindowController(),
            new DesignEventBus(),
            new DesignApplicationFeatureService(),
            CreateSessionPauseState(),
            new DesignOpenInWebService(),
            new DesignNetworkStatusService(),
            new DesignDriveEntryActionsService());

        // The task is not awaited, so the view model is returned at once and the sample rows are
        // added whenever InitAsync finishes.
        FillAsync(viewModel, withRows, selectFirstRow);

        return viewModel;
    }

    static async Task FillAsync(UploadsHistoryViewModel viewModel, bool withRows, bool selectFirstRow)
    {
        // Rows are added only after InitAsync. The stub history service reports an empty history,
        // so the rows never come from the service and are inserted into Uploads directly.
        await viewModel.InitAsync();

        if (!withRows)
        {
            return;
        }

        var finished = CreateFinishedUpload();

        viewModel.Uploads.Add(finished);
        viewModel.Uploads.Add(CreateUploadInProgress());
        viewModel.Uploads.Add(CreateFailedUpload());

        // Selection is applied after the row is in the collection; with selectFirstRow false this
        // explicitly leaves the finished row unselected.
        finished.IsSelected = selectFirstRow;
    }

    static SessionPauseState CreateSessionPauseState() =>
        new(
            new DesignSynchronousDispatcher(),
            new DesignAppStateProvider(),
            new DesignSessionPauseService(),
            new DesignAppNotificationService());

    /// <summary>
    /// Times are relative to DateTimeOffset.Now when the factory runs. The job's default CreatedAt
    /// is ten minutes ago, so this upload took six minutes and finished four minutes ago.
    /// </summary>
    static FinishedUploadViewModel CreateFinishedUpload() =>
        new(new DesignUploadJob
        {
            FinalName = "2024 Tax Return.pdf",
            CompletedAt = DateTimeOffset.Now.AddMinutes(-4),
            Status = UploadJobStatus.Finished,
            UploadedDocument = new Document
            {
                Id = SampleDocumentId,
                ParentId = SampleDirectoryId,
                AccountId = SampleAccountId,
                Name = "2024 Tax Return.pdf",
                NotificationState = "sent"
            }
        }, new DesignSynchronousDispatcher(),
            new DesignOpenInWebService(),
            new DesignDocumentActionsService(),
            new DesignClientNotificationQueue(),
            new DesignUploadHistoryService(),
            new DesignDriveEntryActionsService(),
            new DesignDriveExplorerService(),
            new DesignAppNotificationService(),
            new DesignNetworkStatusService(),
            new DesignApplicationFeatureService(),
            new DesignNavigationService());

    /// <summary>
    /// The failed sample carries only an error text and no UploadedDocument. RetryUploadUseCase is
    /// the real class, built over the no-op upload and history stubs.
    /// </summary>
    static FailedUploadViewModel CreateFailedUpload() =>
        new(
            new DesignUploadJob
            {
                FinalName = "Bank statement January.xlsx",
                CompletedAt = DateTimeOffset.Now.AddMinutes(-9),
                Status = UploadJobStatus.Unsuccessful,
                ErrorInfo = "Upload failed"
            },
            new DesignDriveExplorerService(),
            new DesignAppNotificationService(),
            new DesignUploadHistoryService(),
            new RetryUploadUseCase(new DesignUploadService(), new DesignUploadHistoryService()));

    /// <summary>
    /// The in-progress sample has no CompletedAt, so it stays null, and Progress is fixed at 64, so
    /// the row always shows the same partial progress.
    /// </summary>
    static UploadInProgressViewModel CreateUploadInProgress() =>
        new(new DesignUploadJob
        {
            FinalName = "Quarterly Profit and Loss.pdf",
            Status = UploadJobStatus.UploadingBlob,
            Progress = 64
        }, new DesignDriveExplorerService(), new DesignAppNotificationService());

    /// <summary>
    /// Minimal IUploadJob whose displayed fields are init- or set-only, so each factory fills them
    /// in an object initializer. The directory, account and path values are the same for every
    /// instance.
    /// </summary>
    sealed class DesignUploadJob : IUploadJob
    {
        /// <summary>
        /// A new Guid per instance, so every sample row has a distinct id.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now.AddMinutes(-10);
        public Directory Directory { get; } = new()
        {
            Id = SampleDirectoryId,
            ParentId = null,
            AccountId = SampleAccountId,
            Name = "Client docs",
            DirectoryClientAccess = FolderClientAccess.NoAccess
        };
        public List<long> PathIds { get; } = [];
        public string FinalName { get; set; } = string.Empty;
        /// <summary>
        /// Empty add and remove accessors discard subscribers, so progress handlers attached by
        /// view models never run.
        /// </summary>
        public event Action<IUploadJob>? ProgressChanged { add { } remove { } }
        public DateTimeOffset? CompletedAt { get; init; }
        public long AccountId => SampleAccountId;
        public IUploadSource? Source => null;
        public string Description { get; set; } = null!;
        public string? BlobId => null;
        public UploadJobStatus Status { get; init; }
        public int Progress { get; init; }
        public string? ErrorInfo { get; init; }
        public bool IsValidationError => false;
        public string AccountName => "Acme Inc";
        public Document? UploadedDocument { get; init; }

        public void ResetStatus()
        {
        }

        public void Start()
        {
        }
    }

    sealed class DesignApplicationFeatureService : IApplicationFeatureService
    {
        public Task EnsureInitialized() => Task.CompletedTask;
        /// <summary>
        /// Returns true for any feature name, so every feature-gated element is enabled.
        /// </summary>
        public bool IsFeatureEnabled(string featureName) => true;
    }

    sealed class DesignDriveService : IDriveService
    {
        public event EventHandler DriveStateChanged { add { } remove { } }
        /// <summary>
        /// Reports a mounted, connected and synced drive, so no disconnected-drive state is shown.
        /// </summary>
        public DriveState DriveState { get; } = new DriveConnectedState(DriveSyncState.Synced);
        public bool IsMounted => true;
        public string DrivePath => "T:\\";
        public Task MountAsync() => Task.CompletedTask;
        public void Unmount()
        {
        }
    }

    /// <summary>
    /// Every query returns an empty sequence or null, every mutation does nothing, and both async
    /// updates report success with true.
    /// </summary>
    sealed class DesignUploadHistoryService : IUploadHistoryService
    {
        public event EventHandler<UploadJobEventArgs> NewJobRegistered { add { } remove { } }
        public event EventHandler<UploadJobEventArgs> JobUpdated { add { } remove { } }
        public event EventHandler<UploadJobsEventArgs> JobsUpdated { add { } remove { } }
        public event EventHandler<UploadJobsEventArgs> JobsRemoved { add { } remove { } }
        public void RegisterUpload(IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob job)
        {
        }

        public IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob? GetJob(Guid jobId) => null;

        public IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob? GetJob(IUploadSource uploadSource) => null;

        /// <summary>
        /// false for any id, so a removal is always reported as not found.
        /// </summary>
        public bool RemoveJob(Guid jobId) => false;

        public void UpdateJob(IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob job)
        {
        }

        public void UpdateJobs(IReadOnlyCollection<IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob> jobs)
        {
        }

        public void RemoveJobs(IReadOnlyCollection<Guid> jobIds)
        {
        }

        public IEnumerable<IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob> GetUploadHistory(
            Func<IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob, bool> predicate) => [];

        public IReadOnlyList<IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob> GetUploadHistory() => [];

        public IReadOnlyList<IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob> GetAllJobs() => [];

        public Task<bool> UpdateHistoryAsync() => Task.FromResult(true);

        public Task<bool> UpdateDocumentsAsync(IReadOnlyCollection<long> documentIds) => Task.FromResult(true);
        public Task WhenIdleAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Starting, cancelling and disposing do nothing, so no upload work ever begins.
    /// </summary>
    sealed class DesignUploadService : IUploadService
    {
        public void StartUpload(IxraRia.Uploads.Application.ProcessUnits.UploadJob.UploadJob uploadJob)
        {
        }

        public void Cancel()
        {
        }

        public void Dispose()
        {
        }
    }

    sealed class DesignUploadViewModelFactory : IUploadViewModelFactory
    {
        /// <summary>
        /// Ignores the job it receives and always returns a fresh in-progress sample, so any row
        /// the view model creates through the factory looks the same.
        /// </summary>
        public UploadViewModel CreateUploadViewModel(IUploadJob uploadJob) => CreateUploadInProgress();
    }

    sealed class DesignEventBus : IEventBus
    {
        public void Subscribe<TEvent>(Action<TEvent> handler) where TEvent : IEvent
        {
        }

        /// <summary>
        /// Returns a subscription whose Dispose does nothing, so callers can dispose it as usual.
        /// Publish and PublishSync drop every event.
        /// </summary>
        public IDisposable SubscribeListener<TEvent>(Action<TEvent> handler) where TEvent : IEvent => new DesignSubscription();

        public void Unsubscribe<TEvent>(Action<TEvent> handler) where TEvent : IEvent
        {
        }

        public void Publish<TEvent>(TEvent ev) where TEvent : IEvent
        {
        }

        public void PublishSync<TEvent>(TEvent ev) where TEvent : IEvent
        {
        }

        sealed class DesignSubscription : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    sealed class DesignOpenInWebService : IOpenInWebService
    {
        public Task ExecuteOpenInWeb(long accountId, long documentId, long directoryId, WebActionType webActionType) => Task.CompletedTask;

        public Task OpenTaxReturnPage(long accountId, long taxReturnId) => Task.CompletedTask;

        public Task OpenMultiDocDeliveryPageAsync(long accountId, IReadOnlyCollection<long> documentIds) => Task.CompletedTask;
    }

    sealed class DesignDocumentActionsService : IDocumentActionsService
    {
        /// <summary>
        /// Always yields 0 as the created tax return id, whatever the inputs.
        /// </summary>
        public Task<long> CreateTaxReturn(long accountId, long documentId) => Task.FromResult(0L);
    }

    sealed class DesignClientNotificationQueue : IClientNotificationQueue
    {
        public event EventHandler<ClientNotificationQueueChangedEventArgs>? Changed { add { } remove { } }

        public void Enqueue(long accountId, long documentId)
        {
        }

        /// <summary>
        /// No document is ever reported as queued.
        /// </summary>
        public bool IsQueued(long documentId) => false;

        public Task SendAllBeforeClosingAsync() => Task.CompletedTask;
    }

    sealed class DesignDriveEntryActionsService : IDriveEntryActionsService
    {
        /// <summary>
        /// Every delete reports DriveEntryDeleteResult.Deleted without touching anything.
        /// </summary>
        public Task<DriveEntryDeleteResult> DeleteDocument(long accountId, long directoryId, long documentId) => Task.FromResult(DriveEntryDeleteResult.Deleted);

        public Task<IReadOnlyDictionary<long, DriveEntryDeleteResult>> DeleteDocumentsAsync(long accountId, IReadOnlyCollection<long> documentIds) =>
            Task.FromResult<IReadOnlyDictionary<long, DriveEntryDeleteResult>>(documentIds.Distinct().ToDictionary(id => id, _ => DriveEntryDeleteResult.Deleted));
    }

    sealed class DesignDriveExplorerService : IDriveExplorerService
    {
        /// <summary>
        /// Every open request reports success with true, so no failure notification path is taken.
        /// </summary>
        public Task<bool> OpenDocument(long accountId, long parentDirectoryId, long documentId) => Task.FromResult(true);

        public Task<bool> OpenDocumentLocation(long accountId, long parentDirectoryId, long documentId) => Task.FromResult(true);

        public Task<bool> OpenDirectoryLocation(long accountId, long directoryId) => Task.FromResult(true);
    }

    sealed class DesignNetworkStatusService : INetworkStatusService
    {
        public event EventHandler<NetworkStatusEventArgs>? Changed { add { } remove { } }
        public bool IsConnected => true;
        /// <summary>
        /// Returns true at once, whatever the timeout, because IsConnected is always true.
        /// </summary>
        public bool WaitConnection(TimeSpan timeout) => true;
    }

    sealed class DesignAppNotificationService : IAppNotificationService
    {
        public void ShowNotification(string message, NotificationType type, TimeSpan? displayDuration = null, string description = "")
        {
        }

        public void ShowStaticNotification(string message, string description, Action action, Action? cancelAction = null, string actionButtonText = "", string cancelButtonText = "")
        {
        }

        /// <summary>
        /// The loadingTask delegate is never invoked, so no loading work or success message
        /// happens.
        /// </summary>
        public Task ShowLoadingNotification(string message, Func<Task<TaskResult>> loadingTask, string successMessage, string description = "") => Task.CompletedTask;

        public void ShowTimerNotification(string message, string description, Action action, Action closeCallback, TimeSpan duration, string actionButtonText = "")
        {
        }

        /// <summary>
        /// The confirm action is never called, so confirmations have no effect.
        /// </summary>
        public void ShowConfirmationNotification(string message, string description, Action action, string confirmBtnText, string cancelBtnText)
        {
        }
    }

    sealed class DesignNavigationService : INavigationService
    {
        /// <summary>
        /// NavigationDepth 0 and GlobalAppPageType.Main describe a root page with nothing to go
        /// back to.
        /// </summary>
        public ViewModelBase CurrentMainContent => null!;
        public event Action PresentationStateChanged { add { } remove { } }
        public event Action MainViewContentChanged { add { } remove { } }
        public int NavigationDepth => 0;

        public void GoToUploads(params IUploadSource[] uploadSources)
        {
        }

        public void GoToEditPage(FinishedUploadViewModel finishedUploadViewModel)
        {
        }

        public void GoToSettings()
        {
        }

        public void GoToPreviousPage()
        {
        }

        /// <summary>
        /// Any code that reaches GetGlobalPage at design time fails with this
        /// NotSupportedException, unlike the other members, which do nothing.
        /// </summary>
        public GlobalPageViewModel GetGlobalPage() => throw new NotSupportedException(
            "Navigation is not available at design time.");

        public GlobalAppPageType GetGlobalPageType() => GlobalAppPageType.Main;
    }

    sealed class DesignUploadPreparationController : IUploadPreparationController
    {
        public Task AddDroppedPathsAsync(IEnumerable<string> droppedPaths) => Task.CompletedTask;
    }

    sealed class DesignApplicationWindowController : IApplicationWindowController
    {
        public void Show()
        {
        }

        public void Hide()
        {
        }

        public void Toggle()
        {
        }
    }

    sealed class DesignAppStateProvider : IAppStateProvider
    {
        public event EventHandler<AppStateChangedEventArgs>? StateChanged { add { } remove { } }
        public event Action<AuthErrorInfo>? ErrorOccurred { add { } remove { } }
        /// <summary>
        /// The lifecycle is fixed at Running, so SessionPauseState sees an application that is
        /// already running.
        /// </summary>
        public AppState CurrentState { get; } = new() { Lifecycle = AppLifecycleState.Running };
    }

    sealed class DesignSessionPauseService : ISessionPauseService
    {
        public event Action? SessionPaused { add { } remove { } }
        public event Action? SessionResumed { add { } remove { } }
        public Task<bool> ResumeSessionAsync() => Task.FromResult(true);
        public Task TerminatePausedSession() => Task.CompletedTask;
        /// <summary>
        /// The session is never reported as paused, and resuming always reports success, so no
        /// paused-session state appears.
        /// </summary>
        public Task<bool> CheckSessionPausedAsync() => Task.FromResult(false);
        public Task<bool> TryProcessPausedSessionLogOut() => Task.FromResult(false);
        public void RestorePauseAfterLogin()
        {
        }
    }
}
