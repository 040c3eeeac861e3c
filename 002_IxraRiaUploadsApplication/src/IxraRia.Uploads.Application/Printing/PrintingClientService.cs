using IxraRia.Common.Logging;
using IxraRia.Printer.External.Shared.Arguments;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;

namespace IxraRia.Uploads.Application.Printing;

/// <summary>
/// Runs the printing service while a user is signed in, and turns each new print job into a
/// <see cref="PrintedDocument"/> that follows the job to its PDF.
/// </summary>
internal sealed class PrintingClientService : IPrintingClientService
{
    private readonly IPrintingService _printingService;
    private readonly IPrintMonitorManager _printMonitorManager;
    private readonly IUploadHistoryServiceAccessor _uploadHistoryServiceAccessor;
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _lock = new();
    private bool _isRunning;

    public PrintingClientService(
        IPrintingService printingService,
        IPrintMonitorManager printMonitorManager,
        IUploadHistoryServiceAccessor uploadHistoryServiceAccessor)
    {
        _printingService = printingService;
        _printMonitorManager = printMonitorManager;
        _uploadHistoryServiceAccessor = uploadHistoryServiceAccessor;
    }

    public event EventHandler<PrintedDocument>? PrintedDocumentReceived;

    public void RunPrinter()
    {
        lock (_lock)
        {
            if (_isRunning)
                return;

            _printingService.OnPrintStarted += OnPrintStarted;
            try
            {
                _printingService.Start();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to start the printing service");
            }

            _isRunning = true;
        }

        // The print monitor hands the print jobs over, so it runs while a user is signed in.
        _printMonitorManager.EnsureStarted();
    }

    public void StopPrinter()
    {
        lock (_lock)
        {
            if (!_isRunning)
                return;

            _printingService.OnPrintStarted -= OnPrintStarted;
            try
            {
                _printingService.Stop();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to stop the printing service");
            }

            _isRunning = false;
        }
    }

    private void OnPrintStarted(object? sender, PrintEventArgs e)
    {
        try
        {
            var document = new PrintedDocument(e.JobKey, e.DocumentName);

            // A job restored from the history already follows its print job.
            if (_uploadHistoryServiceAccessor.TryGetCurrent(out var history) && history.GetJob(document) is not null)
            {
                _logger.Debug("The print job already has an upload", e.JobKey);
                return;
            }

            document.Initialize(_printingService);
            _logger.Info("Print job received", e.JobKey);
            PrintedDocumentReceived?.Invoke(this, document);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to receive a print job", e.JobKey);
        }
    }
}
