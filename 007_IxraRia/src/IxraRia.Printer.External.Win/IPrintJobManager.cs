/*
 * Declares a print job manager. Init takes a jobs folder path and a cancellation token, and
 * StartListen and StopListen bracket listening. Three events and three getters cover started,
 * completed and aborted jobs. Per-job calls check files, mark a job discarded or delete it.
 */
using IxraRia.Printer.External.Win.Services;

namespace IxraRia.Printer.External.Win;

public interface IPrintJobManager
{
    event EventHandler<PrintJobEventArgs> JobStarted;
    event EventHandler<PrintJobEventArgs> JobCompleted;
    event EventHandler<PrintJobEventArgs> JobAborted;

    void Init(string jobsFolderPath, CancellationToken cancellationToken);
        
    void StartListen();
    void StopListen();

    IReadOnlyCollection<PrintJob> GetStartedJobs();
    IReadOnlyCollection<PrintJob> GetCompletedJobs();
    IReadOnlyCollection<PrintJob> GetAbortedJobs();

    bool HasJobFiles(PrintJob printJob);

    bool IsJobDiscarded(PrintJob printJob);
    void MarkJobDiscarded(PrintJob printJob);

    void DeleteJob(PrintJob printJob);
}
