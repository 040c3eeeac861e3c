/*
 * Read-only view of the current app state, with change and auth-error events.
 */
namespace IxraRia.Application.ApplicationState;

public interface IAppStateProvider
{
    event EventHandler<AppStateChangedEventArgs>? StateChanged;
    event Action<AuthErrorInfo>? ErrorOccurred;

    AppState CurrentState { get; }
}
