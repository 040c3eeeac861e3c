using IxraRia.Uploads.Application.ProcessUnits.UploadSource;

namespace IxraRia.Uploads.Application.Interfaces;

public interface IPrintMonitorManager
{
    void EnsureStarted();
}

public interface IPrintingClientService
{
    /// <summary>A new print job: its document is to be uploaded where the user chooses (the upload page).</summary>
    event EventHandler<PrintedDocument>? PrintedDocumentReceived;

    void RunPrinter();

    void StopPrinter();
}
