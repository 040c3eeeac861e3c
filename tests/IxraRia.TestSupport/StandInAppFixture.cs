using Microsoft.Extensions.DependencyInjection;
using IxraRia.Analytics;
using IxraRia.Application;
using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using IxraRia.Configuration.Instance;

namespace IxraRia.TestSupport;

/// <summary>
/// The application on the stand-in server, built as the program builds it (DependencyBuilder): the program's instance
/// options (/Profile, /BaseApplicationUrl, ...) pointed at the stand-in, the logs in the profile's log folder, the
/// configuration and application dependency configs with the part's own <see cref="Configs"/> and the
/// <see cref="Replacements"/> over the service container. The application is started with its initializer.
/// </summary>
public abstract class StandInAppFixture(string name) : StandInServerFixture(name)
{
    /// <summary>The analytics events the application recorded, in order (where <see cref="RecordedAnalytics"/> is used).</summary>
    public RecordingAnalyticsQueue Analytics { get; } = new();

    protected string[] Args { get; private set; } = [];

    /// <summary>Runs while <see cref="Until"/> waits and once the condition is met (the UI thread's jobs in view tests).</summary>
    protected static Action? WhileWaiting { get; set; }

    /// <summary>The part's dependency configs and its test head, built after the configuration and application configs.</summary>
    protected virtual IEnumerable<IDependencyConfig> Configs => [];

    /// <summary>The program's override mechanism (IDependencyOverrides): by default the stand-in's feeds, analytics recorded.</summary>
    protected virtual IEnumerable<ServiceDescriptor> Replacements => [.. StandInFeeds(), RecordedAnalytics()];

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        var server = Server.BaseUri.ToString().TrimEnd('/');
        Args =
        [
            "/EnableMultiInstance:true", $"/ApplicationInstanceId:{Guid.NewGuid()}", $"/Profile:{Path.Combine(Folder, "profile")}",
            $"/BaseApplicationUrl:{server}", $"/BaseAuthUrl:{server}", $"/BaseCableUrl:{server}", $"/ReleaseStorageUrl:{server}/desktop/",
        ];

        // As the program's host does: the instance options first, then the logs in the profile's log folder.
        ApplicationInstanceContext.Initialize(ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(Args));
        LogManager.Configure(ApplicationContext.AppData.LogFolder, new LogOptions());

        await StartAsync();
    }

    public override async Task DisposeAsync()
    {
        await Get<IGracefulShutdown>().ShutdownAsync();
        ServiceContainer.Reset();
        LogManager.Release();
        await base.DisposeAsync();
    }

    public static T Get<T>() where T : notnull => ServiceContainer.Get<T>();

    public static AppState State => Get<IAppStateProvider>().CurrentState;

    /// <summary>Quits the application gracefully and starts it again on the same profile.</summary>
    public async Task RestartAsync(Action? whileStopped = null)
    {
        await Get<IGracefulShutdown>().ShutdownAsync();
        ServiceContainer.Reset();
        Stopped();
        whileStopped?.Invoke();
        await StartAsync();
    }

    /// <summary>Signs out if signed in, and waits until the session's scope is closed.</summary>
    public static async Task SignOutAsync()
    {
        if (State.AuthInfo.State == AuthState.LoggedIn)
        {
            await Get<ILoginService>().LogOut();
        }

        await Until(() => !LoginScope.TryGet<IAccountsService>(out _));
    }

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition was not met in time.");
            }

            WhileWaiting?.Invoke();
            await Task.Delay(50);
        }

        WhileWaiting?.Invoke();
    }

    /// <summary>Builds the services and starts the application with its initializer.</summary>
    protected virtual async Task StartAsync()
    {
        BuildServices();

        var initializer = Get<IApplicationInitializer>();
        await initializer.Start(CancellationToken.None);
        Assert.Null(initializer.State.Error);
        Assert.True(initializer.IsInitialized);
    }

    protected virtual void BuildServices()
    {
        ServiceContainer.AddConfig(new ConfigurationDependencyConfig(Args));
        ServiceContainer.AddConfig(new ApplicationDependencyConfig());
        foreach (var config in Configs)
        {
            ServiceContainer.AddConfig(config);
        }

        foreach (var descriptor in Replacements)
        {
            ServiceContainer.Replace(descriptor);
        }

        ServiceContainer.Build();
    }

    /// <summary>After the services of a restart are reset, before they are built again.</summary>
    protected virtual void Stopped() { }

    /// <summary>The release feed and the remote configuration read from the stand-in, as they are laid out on its host.</summary>
    protected IEnumerable<ServiceDescriptor> StandInFeeds() =>
    [
        ServiceDescriptor.Singleton<IUpdateConfigProvider>(new StandInUpdateConfigProvider(Server.BaseUri)),
        ServiceDescriptor.Singleton(new AppRemoteConfigLocation(new Uri(Server.BaseUri, "desktop/AppRemoteConfig_V1.json"), TimeSpan.FromDays(1))),
    ];

    /// <summary>The analytics events kept in <see cref="Analytics"/> instead of being sent.</summary>
    protected ServiceDescriptor RecordedAnalytics() => ServiceDescriptor.Singleton<IAnalyticsService>(
        new AnalyticsService(new AnalyticsParametersBuilder("5.0.0", "Linux", "LanneTec", false), Analytics));

    private sealed class StandInUpdateConfigProvider(Uri server) : IUpdateConfigProvider
    {
        public UpdateConfig GetConfig() => UpdateConfig.FromBaseUrl(new Uri(server, "desktop/win/").ToString(), "WinReleaseInfo_V1.json");
    }
}

/// <summary>The analytics queue of the tests: keeps the events instead of sending them.</summary>
public sealed class RecordingAnalyticsQueue : IAnalyticsEventQueue
{
    private readonly List<AnalyticsData> _events = [];

    public IReadOnlyList<AnalyticsData> Events
    {
        get { lock (_events) return _events.ToList(); }
    }

    public Task EnqueueAndFlushIfFullAsync(AnalyticsData data)
    {
        lock (_events) _events.Add(data);
        return Task.CompletedTask;
    }

    public Task SendImmediatelyAsync(AnalyticsBatch batch, CancellationToken cancellationToken)
    {
        lock (_events) _events.AddRange(batch.Events);
        return Task.CompletedTask;
    }

    public Task FinalizeAsync() => Task.CompletedTask;
}
