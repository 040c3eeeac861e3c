/*
 * Write side of the app state. It adds methods that move the app between auth, network and
 * lifecycle states and report auth errors to the read-only provider it extends.
 */
namespace IxraRia.Application.ApplicationState;

public interface IAppStateController : IAppStateProvider
{
    void SwitchToLoggedIn(AppLifecycleState lifecycle = AppLifecycleState.Running);
    void SwitchToLoggedOut(AuthErrorCode? errorMessage = null);
    void SwitchTo2FaRequired(TwoFaType type, bool canFallbackToSms);
    void SwitchToOffline();
    void SwitchToUpdateUnlessLoggedIn();
    void SwitchToWaitingConnection();
    void SwitchToOnline();
    void SwitchToFirmSelection();

    void SetLifecycle(AppLifecycleState lifecycle);

    void SwitchToShuttingDown();
    void SetError(AuthErrorCode errorCode, string errorMsg);
}
