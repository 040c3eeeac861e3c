using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application;
using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using IxraRia.Configuration.Instance;
using IxraRia.DokanDriver;
using IxraRia.Domain.ApiArgs;
using IxraRia.Drive.Application;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Win.Application.Tests;

/// <summary>
/// The stand-in server on a free 127.0.0.1 port, and the services built as the program builds them: the configuration,
/// application and drive configs with the Windows head's <see cref="WinDriveDependencyConfig"/>. The application is
/// started and signed in, and the Dokan driver stand-in (stubs/DokanDriver) has mounted the file system.
/// </summary>
public sealed class WinDriveFixture : IAsyncLifetime
{
    public static readonly char S = Path.DirectorySeparatorChar;
    public static readonly string Alder = S + "Alder Holdings LLC";
    public static readonly string Shared = Alder + S + "Shared with client";

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ixraria-drive-win-tests-" + Guid.NewGuid().ToString("N"));

    public StandInServer.StandInServer Server { get; private set; } = null!;

    public Driver Driver { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        System.IO.Directory.CreateDirectory(Folder);
        Server = await StandInServer.StandInServer.StartAsync("http://127.0.0.1:0", StandInServer.StandInServer.DefaultDataFile,
            Path.Combine(Folder, "server"));
        var server = Server.BaseUri.ToString().TrimEnd('/');
        string[] args =
        [
            "/EnableMultiInstance:true", $"/ApplicationInstanceId:{Guid.NewGuid()}", $"/Profile:{Path.Combine(Folder, "profile")}",
            $"/BaseApplicationUrl:{server}", $"/BaseAuthUrl:{server}", $"/BaseCableUrl:{server}",
        ];

        ApplicationInstanceContext.Initialize(ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(args));
        LogManager.Configure(ApplicationContext.AppData.LogFolder, new LogOptions());

        ServiceContainer.AddConfig(new ConfigurationDependencyConfig(args));
        ServiceContainer.AddConfig(new ApplicationDependencyConfig());
        ServiceContainer.AddConfig(new DriveApplicationDependencyConfig());
        ServiceContainer.AddConfig(new WinDriveDependencyConfig());
        ServiceContainer.Replace(ServiceDescriptor.Singleton<IUpdateConfigProvider>(new StandInUpdateConfigProvider(Server.BaseUri)));
        ServiceContainer.Replace(ServiceDescriptor.Singleton(
            new AppRemoteConfigLocation(new Uri(Server.BaseUri, "desktop/AppRemoteConfig_V1.json"), TimeSpan.FromDays(1))));
        ServiceContainer.Build();

        var initializer = ServiceContainer.Get<IApplicationInitializer>();
        await initializer.Start(CancellationToken.None);
        Assert.Null(initializer.State.Error);

        Assert.True(await ServiceContainer.Get<ILoginService>().LogIn(new LoginArgs("anna@harbor.example", "Harbor-2024!", 3600, null!)));
        await Until(() => LoginScope.TryGet<IAccountsService>(out _));

        Driver = new Driver();
        Assert.Equal(DokanNet.DokanResult.Success, Driver.Mounted("T:", new DriverFileInfo { IsDirectory = true }));
        await Until(() => Get<IFileTree>().DirectoryExists(Alder));
    }

    public async Task DisposeAsync()
    {
        await ServiceContainer.Get<IGracefulShutdown>().ShutdownAsync();
        ServiceContainer.Reset();
        await Server.DisposeAsync();
        LogManager.Release();
        try { System.IO.Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    /// <summary>A service of the signed-in session.</summary>
    public static T Get<T>() where T : class =>
        LoginScope.TryGet<T>(out var service) ? service : throw new InvalidOperationException($"No {typeof(T).Name} in the login scope.");

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition was not met in time.");

            await Task.Delay(50);
        }
    }

    private sealed class StandInUpdateConfigProvider(Uri server) : IUpdateConfigProvider
    {
        public UpdateConfig GetConfig() => UpdateConfig.FromBaseUrl(new Uri(server, "desktop/win/").ToString(), "WinReleaseInfo_V1.json");
    }
}

[CollectionDefinition(Name)]
public sealed class WinDriveCollection : ICollectionFixture<WinDriveFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "WinDrive";
}
