using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using IxraRia.Application;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Configuration.Testing;
using IxraRia.External.RpcServer.RpcHandlers;
using IxraRia.External.RpcServer.Services;
using IxraRia.UiAutomation;
using ILogger = IxraRia.Common.Logging.ILogger;

namespace IxraRia.External.RpcServer;

/// <summary>
/// Hosts the gRPC and gRPC-Web services on a loopback port the OS picks. The port is published in
/// an info file under the app folder and, on Windows, announced by a named event. One instance runs
/// at most one host at a time.
/// </summary>
public sealed class ApplicationRpcServer : IApplicationRpcServer
{
    private static readonly string RpcServerStartedEventName = "IxraRia.External.RpcServer.ApplicationRpcServer_Started";

    // A publish that collides with another reader or writer of the info file is retried for this long.
    private static readonly TimeSpan PublishRetryWindow = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PublishRetryDelay = TimeSpan.FromMilliseconds(20);

    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly RpcHandlerFactory _rpcHandlerFactory;
    private readonly ApplicationTestingOptions _testingOptions;

    private EventWaitHandle? _rpcServerStartedEventHandle;
    private WebApplication? _webApplication;
    private Task? _runTask;

    public ApplicationRpcServer(RpcHandlerFactory rpcHandlerFactory, ApplicationTestingOptions testingOptions)
    {
        ArgumentNullException.ThrowIfNull(rpcHandlerFactory);
        ArgumentNullException.ThrowIfNull(testingOptions);

        _rpcHandlerFactory = rpcHandlerFactory;
        _testingOptions = testingOptions;
    }

    public async Task Start(CancellationToken cancellationToken = default)
    {
        // A second Start without a Stop in between is rejected. A failed Start resets this field,
        // so Start can be called again.
        if (_webApplication != null)
        {
            throw new InvalidOperationException("Server already running");
        }

        _logger.Debug("Starting RPC server ...");

        cancellationToken.ThrowIfCancellationRequested();

        var builder = WebApplication.CreateBuilder(args: []);

        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(serverOptions =>
        {
            // Port 0 lets the OS choose a free port. The real port is known only after StartAsync,
            // which is why TryResolveListenAddress asks the running host.
            serverOptions.Listen(new IPEndPoint(IPAddress.Loopback, 0), listenOptions =>
            {
                // gRPC runs over HTTP/2. With only Http2 on a plain endpoint, clients must speak
                // HTTP/2 directly.
                listenOptions.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2;
            });
        });

        builder.Services.AddGrpc();
        builder.Services.AddSingleton(_logger);
        builder.Services.AddSingleton(_rpcHandlerFactory);

        RegisterTestingServices(builder.Services, _testingOptions);

        _webApplication = builder.Build();

        // The gRPC-Web middleware must be in the pipeline before the services are mapped, or
        // EnableGrpcWeb has nothing to translate gRPC-Web requests.
        _webApplication.UseGrpcWeb();
        _webApplication.MapGrpcService<ApplicationGrpcService>().EnableGrpcWeb();
        _webApplication.MapGrpcService<DriveApplicationGrpcService>().EnableGrpcWeb();
        _webApplication.MapGrpcService<PrinterApplicationGrpcService>().EnableGrpcWeb();
        MapTestingEndpoints(_webApplication, _testingOptions, _logger);

        try
        {
            await _webApplication.StartAsync(cancellationToken).ConfigureAwait(false);
            // This task completes only once the host shuts down. Stop awaits it after StopAsync.
            _runTask = _webApplication.WaitForShutdownAsync();

            if (!TryResolveListenAddress(_webApplication, out var listenAddressUri))
            {
                throw new InvalidOperationException("Could not resolve RPC server listen address.");
            }

            await NotifyRpcServerStartedAsync(listenAddressUri, cancellationToken).ConfigureAwait(false);

            _logger.Info($"Started RPC server on '{listenAddressUri}'.");
        }
        catch
        {
            await AbandonStartAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Drops the half-built host after <see cref="Start"/> fails once RunAsync is running, so a later
    /// Start gets a clean slate instead of tripping the already-running guard.
    /// </summary>
    private async Task AbandonStartAsync()
    {
        _rpcServerStartedEventHandle?.Dispose();
        _rpcServerStartedEventHandle = null;

        var webApplication = _webApplication;

        _webApplication = null;
        _runTask = null;

        if (webApplication == null)
        {
            return;
        }

        try
        {
            await webApplication.StopAsync().ConfigureAwait(false);
            await webApplication.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Failed to take down the RPC server after its start failed.");
        }
    }

    public async Task Stop(CancellationToken cancellationToken = default)
    {
        if (_webApplication == null)
        {
            return;
        }

        _logger.Debug("Stopping RPC server ...");

        _rpcServerStartedEventHandle?.Dispose();
        _rpcServerStartedEventHandle = null;

        await _webApplication.StopAsync(cancellationToken).ConfigureAwait(false);

        if (_runTask != null)
        {
            // A faulted run task is logged, not rethrown, so Stop still removes the info file and
            // disposes the host.
            await _runTask.ContinueWith(x =>
            {
                if (x.IsFaulted)
                {
                    _logger.Error(x.Exception!, "RPC server stop failed.");
                }
            }).ConfigureAwait(false);
        }

        NotifyRpcServerStopped();

        await _webApplication.DisposeAsync().ConfigureAwait(false);
        _webApplication = null;
        _runTask = null;

        _logger.Debug("Stopped RPC server ...");
    }

    /// <summary>
    /// Registers the testing-mode UI automation services into the host's service collection when testing
    /// mode is enabled. Extracted as an internal static method so registration can be asserted without
    /// standing up a running host.
    /// </summary>
    internal static void RegisterTestingServices(IServiceCollection services, ApplicationTestingOptions options)
    {
        // Only an explicit true enables testing mode; any other value registers nothing.
        if (options.EnableTestingMode == true)
        {
            services.AddSingleton<IWindowResolver, AvaloniaWindowResolver>();
            services.AddSingleton<IUiAutomationService, AvaloniaUiAutomationService>();
        }
    }

    /// <summary>
    /// Maps the testing gRPC services, only when testing mode is enabled, so a regular host's gRPC surface
    /// does not contain the UI automation endpoints.
    /// Extracted as an internal static method for the same reason as RegisterTestingServices.
    /// </summary>
    internal static void MapTestingEndpoints(WebApplication app, ApplicationTestingOptions options, ILogger logger)
    {
        if (options.EnableTestingMode == true)
        {
            logger.Info("Testing mode enabled — registering UiAutomationGrpcService.");
            app.MapGrpcService<UiAutomationGrpcService>().EnableGrpcWeb();
        }
    }

    private async Task NotifyRpcServerStartedAsync(Uri listenAddressUri, CancellationToken cancellationToken)
    {
        // The info file is always written; the named event exists on Windows only.
        if (OperatingSystem.IsWindows())
        {
            // Manual reset keeps the event signalled for every waiter, not just the first. The
            // name lets other processes open it.
            _rpcServerStartedEventHandle = new EventWaitHandle(initialState: false, EventResetMode.ManualReset, RpcServerStartedEventName);
        }

        // The port is written before the event is set, so a process woken by the event finds the
        // port already published.
        await WriteRpcServerInfoAsync(listenAddressUri.Port, cancellationToken).ConfigureAwait(false);

        _rpcServerStartedEventHandle?.Set();
    }

    /// <summary>
    /// Publishes the port clients may connect to, stage then commit: the port goes into a pending file,
    /// which is then moved onto the plain path clients read. A move that fails with an I/O or access
    /// error is retried within <see cref="PublishRetryWindow"/>; once that window has passed, the pending
    /// file is deleted and the failure is rethrown.
    /// </summary>
    private async Task WriteRpcServerInfoAsync(int port, CancellationToken cancellationToken)
    {
        string rpcServerInfoPath = ResolveRpcServerInfoPath();
        string pendingPath = rpcServerInfoPath + ".pending";

        // Readers of the plain path never see a half-written file, because the overwriting move
        // swaps it in one step. For port 51234 the file holds "51234".
        File.WriteAllText(pendingPath, port.ToString());

        var retryWindow = Stopwatch.StartNew();

        while (true)
        {
            try
            {
                File.Move(pendingPath, rpcServerInfoPath, overwrite: true);

                break;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // With a 20 ms delay and a 2 s window, that is about 100 attempts before giving
                // up.
                if (retryWindow.Elapsed >= PublishRetryWindow)
                {
                    DeletePendingRpcServerInfo(pendingPath);

                    throw;
                }

                _logger.Debug($"RPC server info at '{rpcServerInfoPath}' is in use, retrying: {e.Message}");
            }

            // Cancelling here ends the loop with OperationCanceledException, which Start's catch
            // turns into a teardown.
            await Task.Delay(PublishRetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Failures are only logged, so the move error stays the one that is rethrown.
    /// </summary>
    private void DeletePendingRpcServerInfo(string pendingPath)
    {
        try { File.Delete(pendingPath); }
        catch (Exception e) { _logger.Warn(e, $"Failed to delete pending RPC server info file at path: '{pendingPath}'."); }
    }

    private void NotifyRpcServerStopped()
    {
        string rpcServerInfoPath = ResolveRpcServerInfoPath();

        try
        {
            // A missing file counts as already unpublished. A delete error is logged so Stop can
            // still dispose the host.
            if (File.Exists(rpcServerInfoPath))
            {
                File.Delete(rpcServerInfoPath);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to delete RPC server info file at path: '{0}'.", rpcServerInfoPath);
        }

        _rpcServerStartedEventHandle?.Dispose();
    }

    /// <summary>
    /// The gRPC host binds an OS-assigned port on loopback and exposes it through its server feature
    /// collection, so the only faithful way to learn where it is listening is to ask the running host.
    /// </summary>
    private bool TryResolveListenAddress(IHost host, [NotNullWhen(true)] out Uri? listenUri)
    {
        listenUri = null;

        IServer server = host.Services.GetRequiredService<IServer>();
        var addressesFeature = server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
        // There is one Listen call, so the first address is the loopback endpoint.
        var listenAddress = addressesFeature?.Addresses.FirstOrDefault();

        if (listenAddress == null)
        {
            return false;
        }

        listenUri = new Uri(listenAddress);

        return true;
    }

    private string ResolveRpcServerInfoPath()
    {
        return Path.Combine(ApplicationContext.AppData.AppFolder, "rpc-server-info");
    }
}
