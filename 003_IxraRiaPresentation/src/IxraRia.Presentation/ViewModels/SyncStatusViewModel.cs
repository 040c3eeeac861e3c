/*
 * Builds one status line for the account page from three sources: the drive connection state, the
 * network state and the sync activity monitor. A change in any of them, and each tick of the
 * refresh timer, posts Refresh to the dispatcher. Refresh composes the status again and updates
 * Text and IsReplacingSyncDescription. The timer runs only while a last-synced text is shown, so
 * its relative time keeps moving, and it is paused in every other state. SetPeriodicRefresh and
 * Dispose share a lock so the timer is never changed after it is disposed.
 */
using System;
using System.Threading;
using ReactiveUI;
using IxraRia.Application.ApplicationState;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.ViewModels;

/// <summary>
/// Drives the account-page status row that supplements the Drive sync status when LanneTec is offline or Drive was
/// last synced quite a while ago.
/// </summary>
public sealed class SyncStatusViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Time between re-checks of the last-synced text while it is shown.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);

    private readonly ISyncActivityMonitor _syncActivityMonitor;
    private readonly IDriveService _driveService;
    private readonly IAppStateProvider _appStateProvider;
    private readonly IDispatcher _dispatcher;
    private readonly TimeProvider _timeProvider;
    private readonly ITimer _refreshTimer;

    private string _text;
    private bool _isReplacingSyncDescription;
    /// <summary>
    /// Holds the timer's current mode, so SetPeriodicRefresh calls Change only when the mode flips.
    /// </summary>
    private bool _isPeriodicRefreshEnabled;
    private bool _isDisposed;
    private readonly object _refreshTimerLock = new();

    public SyncStatusViewModel(
        ISyncActivityMonitor syncActivityMonitor,
        IDriveService driveService,
        IAppStateProvider appStateProvider,
        IDispatcher dispatcher,
        TimeProvider timeProvider)
    {
        _syncActivityMonitor = syncActivityMonitor;
        _driveService = driveService;
        _appStateProvider = appStateProvider;
        _dispatcher = dispatcher;
        _timeProvider = timeProvider;

        _syncActivityMonitor.StateChanged += OnSyncActivityStateChanged;
        _driveService.DriveStateChanged += OnDriveStateChanged;
        _appStateProvider.StateChanged += OnAppStateChanged;

        // Started paused; the timer is controlled by whether there is a status to show to the user.
        _refreshTimer = _timeProvider.CreateTimer(_ => PostRefresh(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        // The fields are set directly because nothing can be bound yet, so no change notifications
        // are needed.
        var (text, enablePeriodicRefresh, isReplacingSyncDescription) = ComposeStatus();
        _text = text;
        _isReplacingSyncDescription = isReplacingSyncDescription;
        SetPeriodicRefresh(enablePeriodicRefresh);
    }

    /// <summary>The text supplementing or replacing the sync description; <c>null</c> when there is nothing to report.</summary>
    public string Text
    {
        get => _text;
        private set
        {
            // Skipping equal values stops the IsVisible and IsSupplementingSyncDescription
            // notifications from firing on every refresh.
            if (_text == value) return;
            this.RaiseAndSetIfChanged(ref _text, value);
            this.RaisePropertyChanged(nameof(IsVisible));
            this.RaisePropertyChanged(nameof(IsSupplementingSyncDescription));
        }
    }

    public bool IsVisible => Text != null;

    /// <summary>True while the text replaces the sync description; false while the two are shown side by side.</summary>
    public bool IsReplacingSyncDescription
    {
        get => _isReplacingSyncDescription;
        private set
        {
            if (_isReplacingSyncDescription == value) return;
            this.RaiseAndSetIfChanged(ref _isReplacingSyncDescription, value);
            this.RaisePropertyChanged(nameof(IsSupplementingSyncDescription));
        }
    }

    /// <summary>True while the text is shown side by side with the sync description.</summary>
    public bool IsSupplementingSyncDescription => IsVisible && !IsReplacingSyncDescription;

    public void Dispose()
    {
        // The timer is disposed under the lock, so a concurrent SetPeriodicRefresh cannot call
        // Change on it. A refresh already posted may still run, and its SetPeriodicRefresh then
        // returns early.
        lock (_refreshTimerLock)
        {
            if (_isDisposed) return;
            _isDisposed = true;
            _refreshTimer.Dispose();
        }

        _syncActivityMonitor.StateChanged -= OnSyncActivityStateChanged;
        _driveService.DriveStateChanged -= OnDriveStateChanged;
        _appStateProvider.StateChanged -= OnAppStateChanged;
    }

    private void OnSyncActivityStateChanged(ISyncActivityMonitor monitor) => PostRefresh();

    private void OnDriveStateChanged(object sender, EventArgs eventArgs) => PostRefresh();

    private void OnAppStateChanged(object sender, AppStateChangedEventArgs eventArgs)
    {
        // Only network transitions change the status, so other app-state changes are ignored.
        if (eventArgs.OldState.NetworkState == eventArgs.NewState.NetworkState) return;
        PostRefresh();
    }

    /// <summary>
    /// Schedules a refresh on the UI thread.
    /// </summary>
    private void PostRefresh() => _dispatcher.Post(Refresh);

    private void Refresh()
    {
        var (text, enablePeriodicRefresh, isReplacingSyncDescription) = ComposeStatus();
        Text = text;
        IsReplacingSyncDescription = isReplacingSyncDescription;
        SetPeriodicRefresh(enablePeriodicRefresh);
    }

    private void SetPeriodicRefresh(bool enabled)
    {
        lock (_refreshTimerLock)
        {
            if (_isDisposed || _isPeriodicRefreshEnabled == enabled) return;
            _isPeriodicRefreshEnabled = enabled;
            var interval = enabled ? RefreshInterval : Timeout.InfiniteTimeSpan;
            _refreshTimer.Change(interval, interval);
        }
    }

    private (string Text, bool EnablePeriodicRefresh, bool IsReplacingSyncDescription) ComposeStatus()
    {
        // The checks run in order of priority. If the drive is not connected the row is hidden, if
        // offline the text replaces the sync description, and while syncing it supplements it.
        // Only after these is the last-synced time shown.
        if (_driveService.DriveState is not DriveConnectedState)
            return (null, EnablePeriodicRefresh: false, IsReplacingSyncDescription: false);

        if (_appStateProvider.CurrentState.NetworkState != NetworkState.Online)
            return (Resources.DriveSyncStatusOfflineText, EnablePeriodicRefresh: false, IsReplacingSyncDescription: true);

        if (_syncActivityMonitor.IsSyncing)
            return (Resources.DriveSyncStatusSyncingNowText, EnablePeriodicRefresh: false, IsReplacingSyncDescription: false);

        var text = FormatLastSynced(_syncActivityMonitor.LastSyncedAt);
        // Periodic refresh is on only when a last-synced text exists; with no recorded sync the
        // row is hidden and the timer is paused.
        return (text, text != null, IsReplacingSyncDescription: false);
    }

    private string FormatLastSynced(DateTimeOffset? lastSyncedAt)
    {
        if (!lastSyncedAt.HasValue) return null;

        // Each threshold truncates. For example, 90 minutes is under a day, so the hours text
        // shows (int)1.5 = 1. Thirty hours gives days = 1 and the singular text, and 50 hours
        // gives 2 days. A time in the future makes elapsed negative, which shows the just-now
        // text.
        var elapsed = _timeProvider.GetUtcNow() - lastSyncedAt.Value;
        if (elapsed < TimeSpan.FromMinutes(1))
            return Resources.DriveSyncStatusLastSyncedJustNowText;

        if (elapsed < TimeSpan.FromHours(1))
            return string.Format(Resources.DriveSyncStatusLastSyncedMinutesText, (int)elapsed.TotalMinutes);

        if (elapsed < TimeSpan.FromDays(1))
            return string.Format(Resources.DriveSyncStatusLastSyncedHoursText, (int)elapsed.TotalHours);

        var days = (int)elapsed.TotalDays;
        return days == 1
            ? Resources.DriveSyncStatusLastSyncedDayText
            : string.Format(Resources.DriveSyncStatusLastSyncedDaysText, days);
    }
}
