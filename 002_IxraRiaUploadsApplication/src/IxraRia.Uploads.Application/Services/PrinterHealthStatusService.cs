using IxraRia.Common.Logging;
using IxraRia.Printer.External.Shared.Interfaces;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Reads the print pipeline's state from the platform's <see cref="IPrinterStatusProvider"/>.
/// </summary>
public sealed class PrinterHealthStatusService : IPrinterHealthStatusService
{
    private readonly IPrinterStatusProvider _printerStatusProvider;
    private readonly ILogger _logger = LogManager.GetLogger();

    public PrinterHealthStatusService(IPrinterStatusProvider printerStatusProvider)
    {
        _printerStatusProvider = printerStatusProvider;
    }

    public async Task<PrinterHealthStatus> GetPrinterHealthStatusAsync()
    {
        try
        {
            var status = await _printerStatusProvider.QueryPrinterStatusAsync().ConfigureAwait(false);
            var healthStatus = PrinterHealthStatus.From(status);
            if (!healthStatus.IsHealthy)
                _logger.Info("The printer is not healthy", healthStatus.IsMisconfigured, string.Join(", ", healthStatus.Warnings));

            return healthStatus;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to query the printer status");
            return PrinterHealthStatus.Unknown;
        }
    }
}
