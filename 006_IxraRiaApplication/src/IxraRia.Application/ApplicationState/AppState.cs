namespace IxraRia.Application.ApplicationState
{
    /// <summary>
    /// Represents the global application state used by the presentation layer.
    /// This state is shared across the UI and guarantees transactional consistency.
    /// Network-related data is intentionally stored outside of auth-related data,
    /// so network state changes independently of authentication flow.
    /// </summary>
    public record AppState
    {
        public AuthInfo AuthInfo { get; init; }
        public NetworkState NetworkState { get; init; }
        public AppLifecycleState Lifecycle { get; init; }

        /// <summary>
        /// The parameterless default is logged out with Idle status and StartingUp lifecycle.
        /// NetworkState is not set here, so it keeps its enum default.
        /// </summary>
        public AppState()
        {
            AuthInfo = new LoggedOutAuthInfo(LoggedOutStatus.Idle);
            Lifecycle = AppLifecycleState.StartingUp;
        }
    }
}
