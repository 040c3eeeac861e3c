using Grpc.Net.Client;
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
using IxraRia.Drive.Application;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.External.RpcServer.Generated;
using IxraRia.Printer.External.Win;
using IxraRia.Uploads.Application;

namespace IxraRia.External.RpcServer.Tests;

/// <summary>
/// The stand-in server on a free 127.0.0.1 port, and the application built as the program builds it (DependencyBuilder):
/// the configuration, application, uploads, drive and RPC server dependency configs with the program's instance options
/// (/Profile, /BaseApplicationUrl, ...), started by its initializer, whose InitRpc step starts the RPC server. A small
/// head config stands in for the Windows head (the printer registrations, a drive service). The clients call the
/// server on the port it published in the profile's rpc-server-info.
/// </summary>
public sealed class RpcServerFixture : IAsyncLifetime
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ixraria-rpc-tests-" + Guid.NewGuid().ToString("N"));

    public StandInServer.StandInServer Server { get; private set; } = null!;

    public string InfoFile => Path.Combine(Folder, "profile", "rpc-server-info");

    public ApplicationService.ApplicationServiceClient Application { get; private set; } = null!;

    public DriveApplicationService.DriveApplicationServiceClient Drive { get; private set; } = null!;

    public PrinterApplicationService.PrinterApplicationServiceClient Printer { get; private set; } = null!;

    private GrpcChannel? _channel;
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

        ApplicationInstanceContext.Initialize(ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(_args));
        LogManager.Configure(ApplicationContext.AppData.LogFolder, new LogOptions());

        await StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Get<IGracefulShutdown>().ShutdownAsync();
        _channel?.Dispose();
        ServiceContainer.Reset();
        await Server.DisposeAsync();
        LogManager.Release();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    public static T Get<T>() where T : notnull => ServiceContainer.Get<T>();

    public static AppState State => Get<IAppStateProvider>().CurrentState;

    /// <summary>Quits the application gracefully and starts it again on the same profile.</summary>
    public async Task RestartAsync()
    {
        await Get<IGracefulShutdown>().ShutdownAsync();
        _channel?.Dispose();
        ServiceContainer.Reset();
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
        ServiceContainer.AddConfig(new UploadsDependencyConfig());
        ServiceContainer.AddConfig(new DriveApplicationDependencyConfig());
        ServiceContainer.AddConfig(new RpcServerDependencyConfig());
        ServiceContainer.AddConfig(new TestHeadConfig(Folder));
        foreach (var descriptor in new StandInOverrides(Server.BaseUri).Replacements)
        {
            ServiceContainer.Replace(descriptor);
        }

        ServiceContainer.Build();

        var initializer = Get<IApplicationInitializer>();
        await initializer.Start(CancellationToken.None);
        Assert.Null(initializer.State.Error);
        Assert.True(initializer.IsInitialized);

        // As an outside caller finds the server: the port it published.
        var port = int.Parse(await File.ReadAllTextAsync(InfoFile));
        _channel = GrpcChannel.ForAddress($"http://127.0.0.1:{port}");
        Application = new ApplicationService.ApplicationServiceClient(_channel);
        Drive = new DriveApplicationService.DriveApplicationServiceClient(_channel);
        Printer = new PrinterApplicationService.PrinterApplicationServiceClient(_channel);
    }

    /// <summary>
    /// What the Windows head registers: the printer (AddWinPrinter, its job folders in the test folder) and the drive
    /// service, here a drive that is not mounted.
    /// </summary>
    private sealed class TestHeadConfig : IDependencyConfig
    {
        public TestHeadConfig(string folder)
        {
            Dependencies.AddWinPrinter();
            Dependencies.AddSingleton(new PrintingConfiguration(Path.Combine(folder, "print", "Output"), Path.Combine(folder, "print", "PDF")));
            Dependencies.AddScoped<IDriveService, UnmountedDriveService>();
        }

        public IServiceCollection Dependencies { get; } = new ServiceCollection();
    }

    private sealed class UnmountedDriveService : IDriveService
    {
        public event EventHandler DriveStateChanged { add { } remove { } }
        public DriveState DriveState { get; } = new(DriveConnectionState.Disconnected);
        public bool IsMounted => false;
        public string DrivePath => string.Empty;
        public Task MountAsync() => Task.CompletedTask;
        public void Unmount() { }
    }

    /// <summary>
    /// The program's override mechanism (IDependencyOverrides): the release feed and the remote configuration are read
    /// from the stand-in; analytics events are dropped.
    /// </summary>
    private sealed class StandInOverrides(Uri server) : IDependencyOverrides
    {
        public IReadOnlyList<ServiceDescriptor> Replacements { get; } =
        [
            ServiceDescriptor.Singleton<IUpdateConfigProvider>(new StandInUpdateConfigProvider(server)),
            ServiceDescriptor.Singleton(new AppRemoteConfigLocation(new Uri(server, "desktop/AppRemoteConfig_V1.json"), TimeSpan.FromDays(1))),
            ServiceDescriptor.Singleton<IAnalyticsService>(
                new AnalyticsService(new AnalyticsParametersBuilder("5.0.0", "Linux", "LanneTec", false), new DroppingAnalyticsQueue())),
        ];
    }

    private sealed class StandInUpdateConfigProvider(Uri server) : IUpdateConfigProvider
    {
        public UpdateConfig GetConfig() => UpdateConfig.FromBaseUrl(new Uri(server, "desktop/win/").ToString(), "WinReleaseInfo_V1.json");
    }

    private sealed class DroppingAnalyticsQueue : IAnalyticsEventQueue
    {
        public Task EnqueueAndFlushIfFullAsync(AnalyticsData data) => Task.CompletedTask;

        public Task SendImmediatelyAsync(AnalyticsBatch batch, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task FinalizeAsync() => Task.CompletedTask;
    }
}

[CollectionDefinition(Name)]
public sealed class RpcServerCollection : ICollectionFixture<RpcServerFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "RpcServer";
}
