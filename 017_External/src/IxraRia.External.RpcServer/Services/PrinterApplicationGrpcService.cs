/*
 * Answers a single gRPC query about printer health. The call fetches the printer handler from
 * RpcHandlerFactory, awaits its status and copies only the IsHealthy flag into the response.
 * Errors pass through InvokeRpcHandler, which keeps a handler's own RpcException and reports
 * anything else as StatusCode.Internal.
 */
using IxraRia.Common.Logging;
using IxraRia.External.RpcServer.Generated;
using IxraRia.External.RpcServer.RpcHandlers;
using Grpc.Core;

namespace IxraRia.External.RpcServer.Services;

internal sealed class PrinterApplicationGrpcService : PrinterApplicationService.PrinterApplicationServiceBase
{
    private readonly ILogger _logger;
    private readonly RpcHandlerFactory _rpcHandlerFactory;

    /// <summary>
    /// Null dependencies are rejected here rather than on the first call.
    /// </summary>
    public PrinterApplicationGrpcService(ILogger logger, RpcHandlerFactory rpcHandlerFactory)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(rpcHandlerFactory);
        _logger = logger;
        _rpcHandlerFactory = rpcHandlerFactory;
    }

    public override async Task<GetPrinterHealthStatusResponse> GetPrinterHealthStatus(
        GetPrinterHealthStatusRequest request,
        ServerCallContext context)
    {
        _logger.Trace("GetPrinterHealthStatus request received");

        return await InvokeRpcHandler(async () =>
        {
            PrinterApplicationRpcHandler handler = _rpcHandlerFactory.GetRpcHandler<PrinterApplicationRpcHandler>();
            Uploads.Application.Services.PrinterHealthStatus status = await handler.GetPrinterHealthStatus();
            return new GetPrinterHealthStatusResponse
            {
                IsHealthy = status.IsHealthy
            };
        });
    }

    /// <summary>
    /// RpcException is rethrown unchanged after a warning; any other exception is logged as an
    /// error and becomes Internal, with its message as the status detail.
    /// </summary>
    private async Task<TResult> InvokeRpcHandler<TResult>(Func<Task<TResult>> asyncRpcHandler)
    {
        try
        {
            return await asyncRpcHandler();
        }
        catch (RpcException ex)
        {
            _logger.Warn(ex, "RPC service handler answered with a status of its own.", ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RPC service handler failed.");
            throw new RpcException(new Status(StatusCode.Internal, ex.Message, ex));
        }
    }
}
