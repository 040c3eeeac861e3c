/*
 * Backs the home page. It copies the drive service's state and the printer health status into
 * bindable properties, works out which drive action to offer, and sends commands to navigation,
 * dialogs and drive mount or unmount. InitAsync must be called to subscribe to drive state changes
 * and load the first values, and Dispose removes that subscription. Updates to drive state,
 * printer status and the in-progress flag are made on the dispatcher. Connecting or disconnecting
 * the drive runs on a background task, with IsDriveConnectionInProgress set for its whole length.
 */
using ReactiveUI;
using System.Windows.Input;
using IxraRia.Analytics;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Data;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.Services.Dialog;
using IxraRia.Presentation.ViewModels.UploadsHistory;
using IxraRia.Presentation.Views;
using IxraRia.Presentation.Views.Dialogs;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.Services;

namespace IxraRia.Presentation.ViewModels;

public class HomePageViewModel : ViewModelBase, IDisposable
{
    private readonly IDispatcher _dispatcher;
    private readonly IDriveService _driveService;
    private readonly IPrinterHealthStatusService _printerHealthStatusService;
    private readonly INavigationService _navigationService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly IMacExtensionEnablementGuide _macExtensionEnablementGuide;
    private readonly ILogger _logger = LogManager.GetLogger();
    /// <summary>
    /// Stays Disconnected until InitAsync reads the real state from the drive service.
    /// </summary>
    private DriveState _driveState = new DriveState(DriveConnectionState.Disconnected);
    private bool _isDriveConnectionInProgress;
    /// <summary>
    /// Stays Unknown until the printer health query succeeds, and keeps its last value if a later
    /// query fails.
    /// </summary>
    private PrinterHealthStatus _printerStatus = PrinterHealthStatus.Unknown;

    public HomePageViewModel(IDispatcher dispatcher, IDriveService driveService, IPrinterHealthStatusService printerHealthStatusService, INavigationService navigationService, IAppNotificationService appNotificationService, IMacExtensionEnablementGuide macExtensionEnablementGuide, UploadsHistoryViewModel uploadsHistoryViewModel, SyncStatusViewModel syncStatusViewModel)
    {
        _dispatcher = dispatcher;
        _driveService = driveService;
        _printerHealthStatusService = printerHealthStatusService;
        _navigationService = navigationService;
        _appNotificationService = appNotificationService;
        _macExtensionEnablementGuide = macExtensionEnablementGuide;
        UploadsHistoryViewModel = uploadsHistoryViewModel;
        SyncStatusViewModel = syncStatusViewModel;

        GoToSettingsCommand = ReactiveCommand.Create(GoToSettings);
        ReportProblemCommand = ReactiveCommand.CreateFromTask(ReportProblem);
        ChangeDriveStateCommand = ReactiveCommand.Create(ChangeDriveState);
        ShowPrinterStatusCommand = ReactiveCommand.CreateFromTask(ShowPrinterStatus);
        HelpCommand = ReactiveCommand.Create(OpenHelp);
        AddUploadsCommand = ReactiveCommand.Create(AddUploads);
        EnableExtensionCommand = ReactiveCommand.CreateFromTask(EnableExtension);
    }

    public ICommand GoToSettingsCommand { get; }

    public ICommand AddUploadsCommand { get; }

    public ICommand ReportProblemCommand { get; }

    public ICommand HelpCommand { get; }

    public ICommand ChangeDriveStateCommand { get; }

    public ICommand ShowPrinterStatusCommand { get; }

    public ICommand EnableExtensionCommand { get; }

    public UploadsHistoryViewModel UploadsHistoryViewModel { get; }

    public SyncStatusViewModel SyncStatusViewModel { get; }

    /// <summary>
    /// Read from ApplicationViewModel on every access. No change notification is raised for it
    /// here.
    /// </summary>
    public LoggedInUserInfo UserInfo => ApplicationViewModel.LoggedInUserInfo;

    public DriveState DriveState
    {
        get => _driveState;
        private set
        {
            this.RaiseAndSetIfChanged(ref _driveState, value);
            // The four visibility properties depend on DriveState and IsDriveConnectionInProgress,
            // so both setters raise changes for all of them.
            RaiseDriveActionChanged();
        }
    }

    public PrinterHealthStatus PrinterStatus
    {
        get => _printerStatus;

        private set
        {
            this.RaiseAndSetIfChanged(ref _printerStatus, value);
            // The title and description are derived from PrinterStatus and have no setters, so
            // their notifications have to be raised here.
            this.RaisePropertyChanged(nameof(PrinterStatusTitle));
            this.RaisePropertyChanged(nameof(PrinterStatusDescription));
        }
    }

    /// <summary>
    /// Only a status with warnings that is not misconfigured gets the legacy-printer text. Every
    /// other status, including one with no warnings, gets the misconfigured text.
    /// </summary>
    public string PrinterStatusTitle =>
        IsPrinterWarningOnly
            ? Resources.PrinterConnectionStateLegacyPrinter
            : Resources.PrinterConnectionStateMisconfigured;

    public string PrinterStatusDescription =>
        IsPrinterWarningOnly
            ? Resources.PrinterConnectionStateLegacyPrinterDescription
            : Resources.PrinterConnectionStateMisconfiguredDescription;

    public bool IsDriveConnectionInProgress
    {
        get => _isDriveConnectionInProgress;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isDriveConnectionInProgress, value);
            RaiseDriveActionChanged();
        }
    }

    /// <summary>
    /// Reconnect leaves out the pending-consent case, so it is never offered together with the
    /// enable-extension action. While a connection is in progress, all three specific actions are
    /// hidden.
    /// </summary>
    public bool IsReconnectActionVisible =>
        !IsDriveConnectionInProgress &&
        DriveState.State == DriveConnectionState.Disconnected &&
        !IsExtensionConsentPending;

    public bool IsTryAgainActionVisible =>
        !IsDriveConnectionInProgress &&
        DriveState is DriveConnectedState connectedState &&
        connectedState.SyncState == DriveSyncState.SyncIssues;

    public bool IsEnableExtensionActionVisible =>
        !IsDriveConnectionInProgress &&
        IsExtensionConsentPending;

    /// <summary>
    /// Stays true while a connection attempt is in progress, even though the three specific actions
    /// are hidden then.
    /// </summary>
    public bool IsDriveActionVisible =>
        IsDriveConnectionInProgress ||
        IsReconnectActionVisible ||
        IsTryAgainActionVisible ||
        IsEnableExtensionActionVisible;

    private bool IsExtensionConsentPending =>
        DriveState is MacDriveErrorState state && state.Error == MacDriveError.ExtensionNotApproved;

    private bool IsPrinterWarningOnly => PrinterStatus.HasWarnings && !PrinterStatus.IsMisconfigured;

    public void Dispose()
    {
        // Only detaches the drive handler. If InitAsync was never called, removing the handler
        // does nothing.
        _driveService.DriveStateChanged -= ProcessDriveState;
    }

    public async Task InitAsync()
    {
        // Subscribing before the direct call means a change that arrives between the two steps is
        // not missed. The direct call loads the current state.
        _driveService.DriveStateChanged += ProcessDriveState;
        ProcessDriveState(this, EventArgs.Empty);

        // Printer status and upload history load at the same time. Printer failures are logged
        // inside InitPrinterStatusAsync, so only an upload history failure reaches the caller.
        await Task.WhenAll(InitPrinterStatusAsync(), UploadsHistoryViewModel.InitAsync());
    }

    private async Task InitPrinterStatusAsync()
    {
        try
        {
            var printerStatus = await _printerHealthStatusService.GetPrinterHealthStatusAsync();
            // PrinterStatus raises property-changed notifications, so it is assigned on the
            // dispatcher.
            await _dispatcher.InvokeAsync(() => PrinterStatus = printerStatus);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to query printer health status.");
        }
    }

    private void RaiseDriveActionChanged()
    {
        this.RaisePropertyChanged(nameof(IsReconnectActionVisible));
        this.RaisePropertyChanged(nameof(IsTryAgainActionVisible));
        this.RaisePropertyChanged(nameof(IsEnableExtensionActionVisible));
        this.RaisePropertyChanged(nameof(IsDriveActionVisible));
    }

    private void GoToSettings()
    {
        _navigationService.GoToSettings();
    }

    private void AddUploads()
    {
        // Opens the uploads page with no preselected sources.
        _navigationService.GoToUploads(Array.Empty<IUploadSource>());
    }

    private async Task ReportProblem()
    {
        try
        {
            ApplicationAnalytics.Service?.LogReportProblemClicked();
            var context = ServiceContainer.GetTransient<ReportProblemViewModel>();
            var dialog = ReportProblemDialog.Create(context, onCancel: () =>
            {
                ApplicationAnalytics.Service?.LogReportProblemCancelClicked();
            });
            // Only a true result shows the success notification. Cancelling shows nothing, and
            // exceptions are only logged.
            var result = await DialogService.ShowModalDialog(dialog, null, false);

            if (result)
            {
                _appNotificationService.ShowSuccessNotification(Resources.ReportProblemSuccessNotificationText);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Unable to send problem report.");
        }
    }

    private void OpenHelp()
    {
    }

    private async Task ShowPrinterStatus()
    {
        try
        {
            var printerHealthStatusViewModel =
                new PrinterHealthStatusViewModel(ServiceContainer.Get<IPrinterInstaller>(), PrinterStatus);
            var view = new PrinterHealthStatusView
            {
                DataContext = printerHealthStatusViewModel
            };

            var dialog = new ModalDialogControl(view, buttons: DialogButtons.Ok, okButtonText: Resources.PrinterHealthStatusViewCloseButtonText);
            await DialogService.ShowModalDialog(dialog);
            // Queries again after the dialog closes, so the home page shows any change made while
            // it was open.
            await InitPrinterStatusAsync();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Unable to show printer status.");
        }
    }

    private async Task EnableExtension()
    {
        try
        {
            await _macExtensionEnablementGuide.OpenAsync();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Unable to open the extension enablement guide.");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }
    }

    private void ProcessDriveState(object? sender, EventArgs args)
    {
        // Reads the service's current state instead of using the event args. The dispatcher call
        // is not awaited, so the handler returns before DriveState changes.
        _dispatcher.InvokeAsync(() => DriveState = _driveService.DriveState);
    }

    private void ChangeDriveState()
    {
        // The returned task is discarded, so ChangeDriveStateInternal has to handle every
        // exception itself, which its catch blocks do.
        _ = Task.Run(ChangeDriveStateInternal);
    }

    private async Task ChangeDriveStateInternal()
    {
        try
        {
            try
            {
                // Set before mounting or unmounting, which hides the specific drive actions while
                // the operation runs.
                await _dispatcher.InvokeAsync(() => IsDriveConnectionInProgress = true);

                // Only a connected drive in the Synced state is unmounted. Any other state mounts
                // instead; for example, connected with SyncIssues calls MountAsync, which is how
                // the try-again action reuses this command.
                if (DriveState is DriveConnectedState { SyncState: DriveSyncState.Synced })
                {
                    _driveService.Unmount();
                }
                else
                {
                    await _driveService.MountAsync();

                    // MountAsync can complete without mounting, so IsMounted is checked
                    // afterwards.
                    if (!_driveService.IsMounted)
                    {
                        await _dispatcher.InvokeAsync(() =>
                        {
                            _appNotificationService.ShowErrorNotification("Failed to connect drive");
                        });
                    }
                }
            }
            catch (MacDriveConnectException e)
            {
                _logger.Warn(e, "Drive reconnect failed on a classified connection failure");
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        finally
        {
            // Runs after success and after both catch blocks, so the drive actions always become
            // available again.
            await _dispatcher.InvokeAsync(() => IsDriveConnectionInProgress = false);
        }
    }
}
