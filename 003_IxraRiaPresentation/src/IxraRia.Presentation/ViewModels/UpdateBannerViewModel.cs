/*
 * Drives the update banner. An update-available notification from the handler shows it, Download
 * opens the update link through the handler, and Snooze asks the handler to remind later and then
 * hides it. The version from the notification is kept so both actions can report it to analytics,
 * which runs after either action whether it succeeded or not. State changes and error
 * notifications go through the dispatcher because handler callbacks and awaited continuations are
 * not bound to the UI thread.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using IxraRia.Application.Services;
using IxraRia.Application.Services.Update;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.ViewModels;

public sealed class UpdateBannerViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Logged to analytics in place of a missing or blank version.
    /// </summary>
    private const string UnknownVersion = "unknown";

    private readonly IUpdateNotificationsHandler _updateNotificationsHandler;
    private readonly IUpdateService _updateService;
    private readonly IDispatcher _dispatcher;
    private readonly IAppNotificationService _appNotificationService;
    private readonly ILogger _logger;

    private bool _isUpdateAvailable;
    private string _availableUpdateVersion;

    public UpdateBannerViewModel(
        IUpdateNotificationsHandler updateNotificationsHandler,
        IUpdateService updateService,
        IDispatcher dispatcher,
        IAppNotificationService appNotificationService)
    {
        _updateNotificationsHandler = updateNotificationsHandler;
        _updateService = updateService;
        _dispatcher = dispatcher;
        _appNotificationService = appNotificationService;
        _logger = LogManager.GetLogger();

        // CanDownload is read once here, so the command's enabled state is fixed at construction
        // and does not follow later changes to IsSelfInstallEnabled.
        DownloadCommand = ReactiveCommand.CreateFromTask(Download, Observable.Return(CanDownload));
        SnoozeUpdateCommand = ReactiveCommand.CreateFromTask(SnoozeUpdate);

        _updateNotificationsHandler.UpdateAvailable += OnUpdateAvailable;
    }

    public ICommand DownloadCommand { get; }

    public ICommand SnoozeUpdateCommand { get; }

    public bool CanDownload => _updateService.IsSelfInstallEnabled;

    public string HintText => CanDownload
        ? Resources.UpdateBannerViewHint
        : Resources.UpdateBannerViewManagedHint;

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        private set => this.RaiseAndSetIfChanged(ref _isUpdateAvailable, value);
    }

    public void Dispose()
    {
        _updateNotificationsHandler.UpdateAvailable -= OnUpdateAvailable;
    }

    private void OnUpdateAvailable(UpdateAvailableEventArgs e)
    {
        try
        {
            // Version and flag are set together on the UI thread; the try covers only posting the
            // work, not the work itself.
            _dispatcher.Post(() =>
            {
                _availableUpdateVersion = e.Version;
                IsUpdateAvailable = true;
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to process update availability", e);
        }
    }

    private async Task Download()
    {
        // Taken before awaiting, so analytics records the version that was stored when the user
        // clicked.
        var updateVersion = _availableUpdateVersion;
        try
        {
            // After ConfigureAwait(false) the rest may run on a pool thread, which is why the
            // notifications below are posted to the dispatcher.
            var result = await _updateNotificationsHandler.TryOpenDownloadUpdateLinkAsync()
                .ConfigureAwait(false);

            // A false result and a thrown exception both end in the same error notification, and
            // the banner stays visible in both cases.
            if (!result)
            {
                _dispatcher.Post(() => _appNotificationService.ShowErrorNotification(
                    Resources.UpdateNotificationDownloadFailedMessage));
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to open update installer URL");
            _dispatcher.Post(() => _appNotificationService.ShowErrorNotification(
                Resources.UpdateNotificationDownloadFailedMessage));
        }
        finally
        {
            TrackUpdateBannerDownload(updateVersion);
        }
    }

    private async Task SnoozeUpdate()
    {
        var updateVersion = _availableUpdateVersion;
        try
        {
            await _updateNotificationsHandler.RemindLater();

            // Runs only after RemindLater succeeds; if RemindLater throws, the banner and the
            // stored version stay.
            _dispatcher.Invoke(() =>
            {
                IsUpdateAvailable = false;
                _availableUpdateVersion = null;
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to snooze update notification");
        }
        finally
        {
            TrackUpdateBannerRemindLater(updateVersion);
        }
    }

    private void TrackUpdateBannerDownload(string updateVersion)
    {
        var normalizedVersion = NormalizeUpdateVersion(updateVersion);
        try
        {
            // When no analytics service is set the call is skipped. Any failure is logged, so
            // tracking does not fault the command.
            IxraRia.Analytics.ApplicationAnalytics.Service?.LogUpdateBannerDownload(normalizedVersion);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to track update banner download action", normalizedVersion);
        }
    }

    private void TrackUpdateBannerRemindLater(string updateVersion)
    {
        var normalizedVersion = NormalizeUpdateVersion(updateVersion);
        try
        {
            IxraRia.Analytics.ApplicationAnalytics.Service?.LogUpdateBannerRemindLater(normalizedVersion);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to track update banner remind-later action", normalizedVersion);
        }
    }

    private string NormalizeUpdateVersion(string updateVersion)
    {
        // Null, empty or whitespace becomes the placeholder, so a null stored version is logged as
        // unknown.
        return string.IsNullOrWhiteSpace(updateVersion) ? UnknownVersion : updateVersion;
    }
}
