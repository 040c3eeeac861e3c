using Newtonsoft.Json;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Services.Uploads;
using IxraRia.Printer.External.Shared;
using IxraRia.Printer.External.Shared.Arguments;
using IxraRia.Printer.External.Shared.Exceptions;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.ProcessUnits.UploadSource;

/// <summary>
/// A document printed to the LanneTec printer. It is ready once the printing service has converted the
/// print job to a PDF (<see cref="TempPath"/>), and failed when the job errors or is aborted.
/// </summary>
public sealed class PrintedDocument : IUploadSource
{
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IPrintingService? _printingService;

    public PrintedDocument(string jobKey, string documentName) : this(jobKey, documentName, null, null)
    {
    }

    [JsonConstructor]
    private PrintedDocument(string jobKey, string documentName, string? tempPath, string? failureCode)
    {
        JobKey = jobKey;
        DocumentName = documentName;
        TempPath = tempPath;
        FailureCode = failureCode;
    }

    /// <summary>The key the printing service knows the print job under.</summary>
    [JsonProperty("jobKey")]
    public string JobKey { get; }

    /// <summary>The document name the print job carries.</summary>
    [JsonProperty("documentName")]
    public string DocumentName { get; }

    /// <summary>The PDF the print job was converted to; none until the conversion completed.</summary>
    [JsonProperty("tempPath")]
    public string? TempPath { get; private set; }

    /// <summary>Why the document cannot be uploaded (an <see cref="UploadErrorCodes"/> code), when printing failed.</summary>
    [JsonProperty("failureCode")]
    public string? FailureCode { get; private set; }

    [JsonIgnore]
    public string OriginalPath => DocumentNameUtils.GetPdfFileName(DocumentName);

    [JsonIgnore]
    public bool IsReady => TempPath is not null;

    [JsonIgnore]
    public UploadSourceType Type => UploadSourceType.Printer;

    /// <summary>
    /// Follows the print job on the printing service: its completion makes the document ready, its error fails it.
    /// A document restored from the history whose job the service no longer knows is failed.
    /// </summary>
    public void Initialize(IPrintingService printingService)
    {
        _printingService = printingService;
        printingService.OnPrintCompleted += OnPrintCompleted;
        printingService.OnPrintError += OnPrintError;

        if (IsReady)
        {
            _ready.TrySetResult(true);
        }
        else if (FailureCode is not null)
        {
            _ready.TrySetResult(false);
        }
        else if (!printingService.IsJobKnown(JobKey))
        {
            _logger.Warn("The print job of a printed document is no longer known", JobKey);
            Fail(UploadErrorCodes.PrintingFailure);
        }
    }

    public async Task<bool> WaitReady(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _ready.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.Warn("The printed document was not ready in time", JobKey, timeout);
            return false;
        }
    }

    /// <summary>Cancels the print job: the document will not be uploaded.</summary>
    public void Cancel()
    {
        Fail(UploadErrorCodes.PrintJobAborted);

        try
        {
            _printingService?.CancelActiveJob(JobKey);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to cancel the print job", JobKey);
        }
    }

    public void Cleanup()
    {
        if (_printingService is not null)
        {
            _printingService.OnPrintCompleted -= OnPrintCompleted;
            _printingService.OnPrintError -= OnPrintError;
        }

        try
        {
            if (TempPath is not null && File.Exists(TempPath))
            {
                File.Delete(TempPath);
            }
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Failed to delete the printed document", TempPath);
        }
    }

    private void OnPrintCompleted(object? sender, PrintCompletedEventArgs e)
    {
        if (e.JobKey != JobKey || _ready.Task.IsCompleted)
        {
            return;
        }

        TempPath = e.DocumentPath;
        _ready.TrySetResult(true);
    }

    private void OnPrintError(object? sender, PrintErrorEventArgs e)
    {
        if (e.JobKey != JobKey || _ready.Task.IsCompleted)
        {
            return;
        }

        _logger.Warn(e.Exception, "The print job of a printed document failed", JobKey);
        Fail(e.Exception switch
        {
            PrintJobAbortedException => UploadErrorCodes.PrintJobAborted,
            XpsToPdfConversionFailureException => UploadErrorCodes.ConversionFailure,
            _ => UploadErrorCodes.PrintingFailure
        });
    }

    private void Fail(string failureCode)
    {
        if (_ready.Task.IsCompleted)
        {
            return;
        }

        FailureCode = failureCode;
        _ready.TrySetResult(false);
    }
}
