/*
 * Holds the single current AppState and replaces it with record copies, raising StateChanged for
 * each real change and ErrorOccurred for auth errors. Every switch goes through Transition, which
 * builds the next state from the current one under _stateLock, skips equal results, then logs and
 * notifies. Each switch copies only its own property with a with-expression, so network, auth and
 * lifecycle change independently. SetError instead edits the current auth info in place.
 */
using IxraRia.Common.Logging;

namespace IxraRia.Application.ApplicationState
{
    internal class AppStateController : IAppStateController, IAppStateProvider
    {
        private readonly ILogger _logger;
        private readonly object _stateLock = new object();
        private AppState _currentState = new AppState();

        public event EventHandler<AppStateChangedEventArgs>? StateChanged;
        public event Action<AuthErrorInfo>? ErrorOccurred;

        public AppStateController()
        {
            _logger = LogManager.GetLogger();
            // Starts with auth NotDefined and Online, replacing the logged-out Idle auth info that
            // AppState's own constructor supplies.
            _currentState = new()
            {
                AuthInfo = new AuthInfo(AuthState.NotDefined),
                NetworkState = NetworkState.Online,
                Lifecycle = AppLifecycleState.StartingUp,
            };
        }

        public AppState CurrentState => _currentState;

        public void SwitchToLoggedIn(AppLifecycleState lifecycle = AppLifecycleState.Running)
        {
            Transition(state =>
                state with
                {
                    AuthInfo = new AuthInfo(AuthState.LoggedIn),
                    Lifecycle = lifecycle,
                }
            );
        }

        public void SwitchToLoggedOut(AuthErrorCode? errorCode = default)
        {
            // A null errorCode converts to a null ErrorInfo, so logging out without an error
            // raises only StateChanged; with a code, ErrorOccurred fires after StateChanged.
            var loggedOut = new LoggedOutAuthInfo() { ErrorInfo = errorCode };
            Transition(state => state with { AuthInfo = loggedOut });

            if (loggedOut.ErrorInfo != null)
            {
                RaiseErrorOccurred(loggedOut.ErrorInfo);
            }
        }

        public void SetLifecycle(AppLifecycleState lifecycle)
        {
            Transition(state => state with { Lifecycle = lifecycle });
        }

        public void SwitchToShuttingDown()
        {
            SetLifecycle(AppLifecycleState.ShuttingDown);
        }

        public void SwitchTo2FaRequired(TwoFaType type, bool canFallbackToSms)
        {
            Transition(state => state with { AuthInfo = new TwoFaRequiredAuthInfo(type, canFallbackToSms) });
        }

        public void SwitchToFirmSelection()
        {
            Transition(state => state with { AuthInfo = new LoggedOutAuthInfo(LoggedOutStatus.FirmNameRequired) });
        }

        public void SwitchToOffline()
        {
            Transition(state => state with { NetworkState = NetworkState.Offline });
        }

        public void SwitchToWaitingConnection()
        {
            Transition(state => state with { NetworkState = NetworkState.WaitingConnection });
        }

        public void SwitchToOnline()
        {
            Transition(state => state with { NetworkState = NetworkState.Online });
        }

        public void SwitchToUpdateUnlessLoggedIn()
        {
            // A logged-in user keeps the same state object, so Transition sees no change and
            // raises nothing; NotDefined or LoggedOut becomes LoggedOut with UpdateRequired.
            Transition(state => state.AuthInfo.State switch
            {
                AuthState.LoggedIn => state,
                AuthState.NotDefined or AuthState.LoggedOut => state with { AuthInfo = new LoggedOutAuthInfo(LoggedOutStatus.UpdateRequired) },
                _ => state,
            });
        }

        public void SetError(AuthErrorCode errorCode, string errorMsg)
        {
            // Edits ErrorInfo on the current AuthInfo object directly, so no new AppState is built
            // and StateChanged is not raised; the non-nullable code always converts to a non-null
            // AuthErrorInfo, whose ErrorKey is then set to errorMsg.
            var authInfo = CurrentState.AuthInfo;
            authInfo.ErrorInfo = errorCode;
            authInfo.ErrorInfo?.SetError(errorMsg);
            if (authInfo.ErrorInfo != null)
            {
                RaiseErrorOccurred(authInfo.ErrorInfo);
            }
        }

        private void Transition(Func<AppState, AppState> next)
        {
            AppState oldState;
            AppState newState;

            lock (_stateLock)
            {
                oldState = _currentState;
                newState = next(oldState);

                // Record equality compares values, so calling SwitchToOnline while already Online
                // yields an equal state: nothing is stored, logged or raised.
                if (newState == oldState)
                    return;

                _currentState = newState;
            }
            // Logging and the event run after the lock is released, so handlers do not execute
            // while holding _stateLock.
            _logger.Info("Set state", newState);

            RaiseStateChanged(oldState, newState);
        }

        private void RaiseStateChanged(AppState oldState, AppState newState)
        {
            StateChanged?.Invoke(this, new AppStateChangedEventArgs(oldState, newState));
        }

        private void RaiseErrorOccurred(AuthErrorInfo errorInfo)
        {
            ErrorOccurred?.Invoke(errorInfo);
        }
    }
}
