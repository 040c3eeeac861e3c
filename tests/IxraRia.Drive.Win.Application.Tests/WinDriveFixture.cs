using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.DokanDriver;
using IxraRia.Domain.ApiArgs;
using IxraRia.Drive.Application;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.TestSupport;

namespace IxraRia.Drive.Win.Application.Tests;

/// <summary>
/// The stand-in server and the services built as the program builds them (<see cref="StandInAppFixture"/>): the
/// configuration, application and drive configs with the Windows head's <see cref="WinDriveDependencyConfig"/>. The
/// application is started and signed in, and the Dokan driver stand-in (stubs/DokanDriver) has mounted the file system.
/// </summary>
public sealed class WinDriveFixture() : StandInAppFixture("drive-win")
{
    public static readonly char S = Path.DirectorySeparatorChar;
    public static readonly string Alder = S + "Alder Holdings LLC";
    public static readonly string Shared = Alder + S + "Shared with client";

    public Driver Driver { get; private set; } = null!;

    protected override IEnumerable<IDependencyConfig> Configs => [new DriveApplicationDependencyConfig(), new WinDriveDependencyConfig()];

    protected override IEnumerable<ServiceDescriptor> Replacements => StandInFeeds();

    /// <summary>A service of the signed-in session.</summary>
    public static new T Get<T>() where T : class =>
        LoginScope.TryGet<T>(out var service) ? service : throw new InvalidOperationException($"No {typeof(T).Name} in the login scope.");

    public static new Task Until(Func<bool> condition, int seconds = 20) => StandInAppFixture.Until(condition, seconds);

    protected override async Task StartAsync()
    {
        await base.StartAsync();

        Assert.True(await ServiceContainer.Get<ILoginService>().LogIn(new LoginArgs(Email, Password, 3600, null!)));
        await Until(() => LoginScope.TryGet<IAccountsService>(out _));

        Driver = new Driver();
        Assert.Equal(DokanNet.DokanResult.Success, Driver.Mounted("T:", new DriverFileInfo { IsDirectory = true }));
        await Until(() => Get<IFileTree>().DirectoryExists(Alder));
    }
}

[CollectionDefinition(Name)]
public sealed class WinDriveCollection : ICollectionFixture<WinDriveFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "WinDrive";
}
