/*
 * Builds the service collection for the RPC server: eleven RPC handlers as scoped services, plus
 * the diagnostic logging store and three singletons, one of which is the server itself registered
 * as IApplicationRpcServer.
 */
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.Interfaces;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging.Diagnostics;
using IxraRia.External.RpcServer.RpcHandlers;

namespace IxraRia.External.RpcServer;

public sealed class RpcServerDependencyConfig : IDependencyConfig
{
    /// <summary>
    /// Scoped handlers give each DI scope its own instances, while the single RpcHandlerFactory
    /// instance is shared and passed into ApplicationRpcServer's constructor.
    /// </summary>
    public IServiceCollection Dependencies { get; } =
        new ServiceCollection()
        .AddDiagnosticLoggingStore()
        .AddScoped<GetApplicationStateRpcHandler>()
        .AddScoped<LoginServiceRpcHandler>()
        .AddScoped<QuitRpcHandler>()
        .AddScoped<GetNodeInfoRpcHandler>()
        .AddScoped<DriveApplicationRpcHandler>()
        .AddScoped<DriveSyncControlRpcHandler>()
        .AddScoped<GetAccountTreeVersionsRpcHandler>()
        .AddScoped<PrinterApplicationRpcHandler>()
        .AddScoped<GetCurrentCountryCodeRpcHandler>()
        .AddScoped<GetLoadedCountryCodesRpcHandler>()
        .AddScoped<GetInitializationStateRpcHandler>()
        .AddSingleton<DiagnosticLoggingExceptionsHandler>()
        .AddSingleton<RpcHandlerFactory>()
        .AddSingleton<IApplicationRpcServer, ApplicationRpcServer>();
}
