using IxraRia.Application.ApplicationState;
using IxraRia.TestSupport;

namespace IxraRia.Application.Tests;

/// <summary>
/// The stand-in server and the application's services built as the program builds them (<see cref="StandInAppFixture"/>):
/// the configuration and application dependency configs, the release feed and the remote configuration read from the
/// stand-in, the analytics events recorded. The application is started with its initializer.
/// </summary>
public sealed class ApplicationFixture() : StandInAppFixture("application")
{
    /// <summary>(auth state, lifecycle) after each change of the application state.</summary>
    public List<(AuthState Auth, AppLifecycleState Lifecycle)> Transitions { get; } = [];

    protected override void BuildServices()
    {
        base.BuildServices();
        Get<IAppStateProvider>().StateChanged += (_, e) =>
        {
            lock (Transitions) Transitions.Add((e.NewState.AuthInfo.State, e.NewState.Lifecycle));
        };
    }

    protected override void Stopped() => ApplicationContext.ReloadSessions();
}

[CollectionDefinition(Name)]
public sealed class ApplicationCollection : ICollectionFixture<ApplicationFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "Application";
}
