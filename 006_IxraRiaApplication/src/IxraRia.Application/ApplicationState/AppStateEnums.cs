/*
 * Enumerations for the app's authentication, network, startup, shutdown, logged-out and lifecycle
 * phases, plus auth error codes. Each first member is the numeric zero, so default(AuthState) is
 * NotDefined, default(NetworkState) is Online and default(ApplicationInitState) is Default.
 */
namespace IxraRia.Application.ApplicationState;

public enum AuthState
{
    NotDefined,
    LoggedOut,
    LoggedIn
}

public enum NetworkState
{
    Online,
    Offline,
    WaitingConnection
}

public enum ApplicationInitState
{
    Default,
    InitNetworkStatus,
    TriggerServices,
    MigrateStorage,
    CheckingForUpdates,
    InitClusterInfo,
    RestoreSession,
    InitRpc,
    InitFinalizing,
    InitFinished
}

public enum ApplicationShutdownState
{
    Start,
    SavingData,
    StoppingServices,
    Finished
}

public enum LoggedOutStatus
{
    Idle,
    TwoFaRequired,
    FirmNameRequired,
    UpdateRequired
}

public enum AuthErrorCode
{
    TwoFaInvalidCode,
    TwoFaExpiredCode,
    WrongDomainErrorCode,
    TwoFaSmsCodeRequestLimitReached,
    TwoFaEmailCodeRequestLimitReached,
    UserBlocked,
    InvalidCredentials,
    InvalidCredentialsGoogle,
    ServerOffline,
    UserDeactivated,
    TokenIssues,
    SessionPaused,
    ExpiredRequest,
    TooManyLoginAttempts,
    ManagerAccountExpected,
    NoCreateDocumentPermission,
    Unexpected,
    TwoFaEmailCurrentCodeAttemptsExhausted,
    TwoFaSmsCurrentCodeAttemptsExhausted,
    TwoFaAllOtpExhausted,
    TwoFaMaxRetryAttemptsForCurrentMethod,
    SessionExpired,
}

public enum AppLifecycleState
{
    StartingUp,
    Running,
    Paused,
    ShuttingDown
}
