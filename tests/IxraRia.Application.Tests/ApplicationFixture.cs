using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using IxraRia.Analytics;
using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using IxraRia.Configuration.Instance;

namespace IxraRia.Application.Tests;

/// <summary>
/// The stand-in server on a free 127.0.0.1 port, and the application's services built as the program builds them
/// (DependencyBuilder): the configuration and application dependency configs over the service container, with the
/// program's instance options (/Profile, /BaseApplicationUrl, ...) and overrides that point the release feed and
/// the remote configuration at the stand-in. The application is started with its initializer.
/// </summary>
public sealed class ApplicationFixture : IAsyncLifetime
{
    public const string Email = "anna@harbor.example";
    public const string Password = "Harbor-2024!";

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ixraria-application-tests-" + Guid.NewGuid().ToString("N"));

    public StandInServer.StandInServer Server { get; private set; } = null!;

    public HttpClient Http { get; } = new();

    /// <summary>The analytics events the application recorded, in order.</summary>
    public RecordingAnalyticsQueue Analytics { get; } = new();

    /// <summary>(auth state, lifecycle) after each change of the application state.</summary>
    public List<(AuthState Auth, AppLifecycleState Lifecycle)> Transitions { get; } = [];

    private string[] _args = [];

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        Server = await StandInServer.StandInServer.StartAsync("http://127.0.0.1:0", StandInServer.StandInServer.DefaultDataFile,
            Path.Combine(Folder, "server"));
        var server = Server.BaseUri.ToString().TrimEnd('/');
        _args =
        [
            "/EnableMultiInstance:true", $"/ApplicationInstanceId:{Guid.NewGuid()}", $"/Profile:{Path.Combine(Folder, "profile")}",
            $"/BaseApplicationUrl:{server}", $"/BaseAuthUrl:{server}", $"/BaseCableUrl:{server}",
        ];

        // As the program's host does: the instance options first, then the logs in the profile's log folder.
        ApplicationInstanceContext.Initialize(ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(_args));
        LogManager.Configure(ApplicationContext.AppData.LogFolder, new LogOptions());

        await StartAsync();
    }

    public async Task DisposeAsync()
    {
        await ServiceContainer.Get<IGracefulShutdown>().ShutdownAsync();
        ServiceContainer.Reset();
        await Server.DisposeAsync();
        LogManager.Release();
        Http.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    public static T Get<T>() where T : notnull => ServiceContainer.Get<T>();

    public static AppState State => Get<IAppStateProvider>().CurrentState;

    /// <summary>Quits the application gracefully and starts it again on the same profile.</summary>
    public async Task RestartAsync()
    {
        await Get<IGracefulShutdown>().ShutdownAsync();
        ServiceContainer.Reset();
        ApplicationContext.ReloadSessions();
        await StartAsync();
    }

    public async Task<string> CodeOf(string email, string type)
    {
        var codes = JObject.Parse(await Http.GetStringAsync(Admin($"codes?email={Uri.EscapeDataString(email)}")));
        return (string)codes[type]!;
    }

    public Uri Admin(string pathAndQuery) => new(Server.BaseUri, "_stand-in/" + pathAndQuery);

    public async Task PostAdmin(string pathAndQuery) =>
        (await Http.PostAsync(Admin(pathAndQuery), null)).EnsureSuccessStatusCode();

    /// <summary>Signs out if signed in, and waits until the session's scope is closed.</summary>
    public static async Task SignOutAsync()
    {
        if (State.AuthInfo.State == AuthState.LoggedIn)
        {
            await Get<ILoginService>().LogOut();
        }

        await Until(() => !LoginScope.TryGet<IAccountsService>(out _));
    }

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition was not met in time.");
            }

            await Task.Delay(50);
        }
    }

    private async Task StartAsync()
    {
        ServiceContainer.AddConfig(new ConfigurationDependencyConfig(_args));
        ServiceContainer.AddConfig(new ApplicationDependencyConfig());
        foreach (var descriptor in new StandInOverrides(Server.BaseUri, Analytics).Replacements)
        {
            ServiceContainer.Replace(descriptor);
        }

        ServiceContainer.Build();

        var stateProvider = Get<IAppStateProvider>();
        stateProvider.StateChanged += (_, e) =>
        {
            lock (Transitions) Transitions.Add((e.NewState.AuthInfo.State, e.NewState.Lifecycle));
        };

        var initializer = Get<IApplicationInitializer>();
        await initializer.Start(CancellationToken.None);
        Assert.Null(initializer.State.Error);
        Assert.True(initializer.IsInitialized);
    }

    /// <summary>
    /// The program's override mechanism (IDependencyOverrides): the release feed and the remote configuration are
    /// read from the stand-in, as they are laid out on its host; the analytics events are recorded.
    /// </summary>
    private sealed class StandInOverrides(Uri server, RecordingAnalyticsQueue analytics) : IDependencyOverrides
    {
        public IReadOnlyList<ServiceDescriptor> Replacements { get; } =
        [
            ServiceDescriptor.Singleton<IUpdateConfigProvider>(new StandInUpdateConfigProvider(server)),
            ServiceDescriptor.Singleton(new AppRemoteConfigLocation(new Uri(server, "desktop/AppRemoteConfig_V1.json"), TimeSpan.FromDays(1))),
            ServiceDescriptor.Singleton<IAnalyticsService>(
                new AnalyticsService(new AnalyticsParametersBuilder("5.0.0", "Linux", "LanneTec", false), analytics)),
        ];
    }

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

[CollectionDefinition(Name)]
public sealed class ApplicationCollection : ICollectionFixture<ApplicationFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "Application";
}
