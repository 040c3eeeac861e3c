/*
 * Models auth state as a record hierarchy: LoggedOutAuthInfo fixes State to LoggedOut and adds a
 * Status, and TwoFaRequiredAuthInfo fixes that Status to TwoFaRequired and adds 2FA options.
 * ErrorInfo is the only settable member.
 */
namespace IxraRia.Application.ApplicationState
{
    /// <summary>
    /// Domain auth model for presentation layer.
    /// </summary>
    public record AuthInfo(AuthState State)
    {
        public AuthState State { get => field; init; } = State;
        public AuthErrorInfo? ErrorInfo { get; set; }
    }

    public record LoggedOutAuthInfo(LoggedOutStatus Status = LoggedOutStatus.Idle)
        : AuthInfo(AuthState.LoggedOut)
    {
        public LoggedOutStatus Status { get => field; init; } = Status;
    }

    public record TwoFaRequiredAuthInfo(
        TwoFaType TwoFaType = TwoFaType.App,
        bool IsSmsFallBackEnabled = false
    ) : LoggedOutAuthInfo(LoggedOutStatus.TwoFaRequired)
    {
        public TwoFaType TwoFaType { get => field; init; } = TwoFaType;
        public bool IsSmsFallBackEnabled { get => field; init; } = IsSmsFallBackEnabled;
    }
}
