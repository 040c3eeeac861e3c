/*
 * Mirrors whether the app lifecycle is Paused as IsPaused, raising IsPausedChanged through the UI
 * dispatcher only when that value flips. ResumeAsync asks the session pause service to resume,
 * shows an error notification on a false result or an exception, and then re-reads the state. The
 * constructor subscribes to app state changes and Dispose unsubscribes.
 */
using System;
using System.Threading.Tasks;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Interfaces;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Exposes the session-paused view over the shared app state and resolves the agent-side resume action.
/// </summary>
public sealed class SessionPauseState : ISessionPauseState, IDisposable
{
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly IDispatcher _uiDispatcher;
    private readonly IAppStateProvider _appStateProvider;
    private readonly ISessionPauseService _sessionPauseService;
    private readonly IAppNotificationService _appNotificationService;
    /// <summary>
    /// Set while a resume call is pending, so further ResumeAsync calls return at once without
    /// contacting the service.
    /// </summary>
    private bool _isResumeInProgress;

    public SessionPauseState(IDispatcher uiDispatcher, IAppStateProvider appStateProvider, ISessionPauseService sessionPauseService, IAppNotificationService appNotificationService)
    {
        _uiDispatcher = uiDispatcher;
        _appStateProvider = appStateProvider;
        _sessionPauseService = sessionPauseService;
        _appNotificationService = appNotificationService;
        _appStateProvider.StateChanged += OnAppStateChanged;
        // The initial value is read directly, without raising IsPausedChanged.
        IsPaused = ReadIsPaused();
    }

    public event Action? IsPausedChanged;

    public bool IsPaused { get; private set; }

    public async Task ResumeAsync()
    {
        if (_isResumeInProgress)
        {
            return;
        }

        try
        {
            _isResumeInProgress = true;
            bool success = await _sessionPauseService.ResumeSessionAsync();
            if (!success)
            {
                // A false result and an exception both show the same error notification; only the
                // exception is logged.
                _appNotificationService.ShowErrorNotification(Assets.Lang.Resources.ResumeSessionFailedMessage, "");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to resume paused session.");
            _appNotificationService.ShowErrorNotification(Assets.Lang.Resources.ResumeSessionFailedMessage, "");
        }
        finally
        {
            // The flag is reset and the pause state re-read whether the resume succeeded, returned
            // false or threw.
            _isResumeInProgress = false;
            UpdateIsPaused();
        }
    }

    public void Dispose()
    {
        _appStateProvider.StateChanged -= OnAppStateChanged;
    }

    private void OnAppStateChanged(object? sender, AppStateChangedEventArgs eventArgs)
    {
        UpdateIsPaused();
    }

    private void UpdateIsPaused()
    {
        // The state is read and compared on the dispatcher. IsPausedChanged fires only when the
        // value flips, so repeated state changes with the same lifecycle raise nothing.
        _uiDispatcher.Invoke(() =>
        {
            bool newIsPaused = ReadIsPaused();

            if (newIsPaused == IsPaused)
            {
                return;
            }

            IsPaused = newIsPaused;

            IsPausedChanged?.Invoke();
        });
    }
    private bool ReadIsPaused()
    {
        return _appStateProvider.CurrentState.Lifecycle == AppLifecycleState.Paused;
    }
}
