/*
 * Exposes printer health over RPC. Each GetPrinterHealthStatus call is forwarded unchanged to the
 * injected health status service, and that service's task is returned.
 */
using IxraRia.Uploads.Application.Services;

namespace IxraRia.External.RpcServer.RpcHandlers;

public class PrinterApplicationRpcHandler : IRpcHandler
{
    private readonly IPrinterHealthStatusService _printerHealthStatusService;

    public PrinterApplicationRpcHandler(IPrinterHealthStatusService printerHealthStatusService)
    {
        _printerHealthStatusService = printerHealthStatusService;
    }

    public Task<PrinterHealthStatus> GetPrinterHealthStatus()
    {
        return _printerHealthStatusService.GetPrinterHealthStatusAsync();
    }
}
