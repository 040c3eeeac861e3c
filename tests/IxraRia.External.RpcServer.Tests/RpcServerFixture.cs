using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Common.DependencyInjection;
using IxraRia.Drive.Application;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.External.RpcServer.Generated;
using IxraRia.Printer.External.Win;
using IxraRia.TestSupport;
using IxraRia.Uploads.Application;

namespace IxraRia.External.RpcServer.Tests;

/// <summary>
/// The stand-in server and the application built as the program builds it (<see cref="StandInAppFixture"/>): the
/// configuration, application, uploads, drive and RPC server dependency configs, started by its initializer, whose
/// InitRpc step starts the RPC server. A small head config stands in for the Windows head (the printer registrations,
/// a drive service). The clients call the server on the port it published in the profile's rpc-server-info.
/// </summary>
public sealed class RpcServerFixture() : StandInAppFixture("rpc")
{
    public string InfoFile => Path.Combine(Folder, "profile", "rpc-server-info");

    public ApplicationService.ApplicationServiceClient Application { get; private set; } = null!;

    public DriveApplicationService.DriveApplicationServiceClient Drive { get; private set; } = null!;

    public PrinterApplicationService.PrinterApplicationServiceClient Printer { get; private set; } = null!;

    private GrpcChannel? _channel;

    protected override IEnumerable<IDependencyConfig> Configs =>
        [new UploadsDependencyConfig(), new DriveApplicationDependencyConfig(), new RpcServerDependencyConfig(), new TestHeadConfig(Folder)];

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        _channel?.Dispose();
    }

    protected override void Stopped() => _channel?.Dispose();

    protected override async Task StartAsync()
    {
        await base.StartAsync();

        // As an outside caller finds the server: the port it published.
        var port = int.Parse(await System.IO.File.ReadAllTextAsync(InfoFile));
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
}

[CollectionDefinition(Name)]
public sealed class RpcServerCollection : ICollectionFixture<RpcServerFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "RpcServer";
}
