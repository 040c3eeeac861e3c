using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Printer.External.Shared;
using IxraRia.Printer.External.Shared.Arguments;
using IxraRia.Printer.External.Shared.Exceptions;
using IxraRia.Printer.External.Shared.Interfaces;

namespace IxraRia.Printer.External.Win;

/// <summary>
/// The PrintingService class is responsible for managing printing jobs.
/// It implements the IPrintingService interface and handles the initialization of the printer,
/// processing of jobs, and conversion of XPS files to PDF format.
/// </summary>
public sealed class PrintingService : IPrintingService, IDisposable
{
    private readonly ILogger _logger = LogManager.GetLogger();
    
    private static readonly TimeSpan XpsToPdfConversionBudget = PrintingTimeouts.XpsToPdfConversion;

    /// <summary>
    /// Used only for a vector first attempt; whatever it leaves of the budget goes to the
    /// rasterized retry.
    /// </summary>
    private static readonly TimeSpan XpsToPdfFirstAttemptTimeout = PrintingTimeouts.XpsToPdfFirstAttempt;

    /// <summary>
    /// How long Stop waits for the worker loop before logging and returning.
    /// </summary>
    private static readonly TimeSpan StopProcessingTaskTimeout = TimeSpan.FromSeconds(30);
    
    /// <summary>
    /// The age after which output left in the PDF folder is removed at start.
    /// </summary>
    private static readonly TimeSpan StalePdfOutputMaximumLifeTime = TimeSpan.FromDays(5);

    private readonly IXpsToPdfConverter _xpsToPdfConverter;
    private readonly PrintingConfiguration _configuration;
    private readonly IPrintPreferencesProvider _printPreferencesProvider;
    private readonly IPrintJobManager _printJobManager;
    /// <summary>
    /// Holds one cancellation source per converting job, keyed by job key and present only while
    /// that conversion runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeProcessingJobs = new();
    // Jobs this service has seen, keyed by their job key, until they are forgotten.
    private readonly ConcurrentDictionary<string, PrintJob> _knownJobs = new();
    // The publication state of each job. Started and ended events are handled on different
    // threads, so every decision below is taken under "_publicationsLock".
    private readonly Dictionary<string, JobPublication> _publications = [];
    /// <summary>
    /// Guards _publications and every read-modify-write on its records; HasJobFiles is called while
    /// it is held.
    /// </summary>
    private readonly object _publicationsLock = new();

    private bool _started;
    private string? _pdfPath;
    private string? _jobFolderPath;
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// This is replaced on each Start, because a collection completed for adding cannot take items
    /// again.
    /// </summary>
    private BlockingCollection<PrintJob> _completedPrintJobs = new();
    private Task? _processCompletedJobsTask;

    /// <summary>
    /// Initializes a new instance of the <see cref="PrintingService"/> class.
    /// </summary>
    /// <param name="printJobManager">Manager responsible for listening, processing, and deleting print jobs.</param>
    /// <param name="xpsToPdfConverter">Converts XPS documents to PDF files.</param>
    /// <param name="configuration">The printing configuration containing job folder and output path settings.</param>
    /// <param name="printPreferencesProvider">Provides print preferences such as whether documents should be printed as images.</param>
    public PrintingService(
        IPrintJobManager printJobManager,
        IXpsToPdfConverter xpsToPdfConverter,
        PrintingConfiguration configuration,
        IPrintPreferencesProvider printPreferencesProvider)
    {
        _xpsToPdfConverter = xpsToPdfConverter;
        _configuration = configuration;
        _printJobManager = printJobManager;
        _printPreferencesProvider = printPreferencesProvider;
    }

    /// <inheritdoc />
    public event EventHandler<PrintEventArgs>? OnPrintStarted;

    /// <inheritdoc />
    public event EventHandler<PrintCompletedEventArgs>? OnPrintCompleted;

    /// <inheritdoc />
    public event EventHandler<PrintErrorEventArgs>? OnPrintError;

    /// <inheritdoc />
    public bool IsProcessing => _completedPrintJobs.Count > 0 || !_activeProcessingJobs.IsEmpty;

    /// <summary>
    /// How many job publications the service is holding.
    /// </summary>
    internal int PublicationCount
    {
        get
        {
            lock (_publicationsLock)
            {
                return _publications.Count;
            }
        }
    }

    /// <inheritdoc />
    public void Start()
    {
        if (_started)
        {
            throw new InvalidOperationException($"{nameof(PrintingService)} is already started.");
        }

        try
        {
            _logger.Debug("Starting PrintingService...");
            // A fresh queue is made on each start, since Stop completed the previous one for
            // adding.
            _completedPrintJobs = new BlockingCollection<PrintJob>();
            _cancellationTokenSource = new CancellationTokenSource();

            _jobFolderPath = _configuration.JobFolderPath;
            _logger.Trace($"Job folder path: '{_jobFolderPath}'.");

            _pdfPath = _configuration.PdfOutputPath;
            _logger.Trace($"PDF output path: '{_pdfPath}'.");

            Directory.CreateDirectory(_pdfPath);
            Directory.CreateDirectory(_jobFolderPath);

            // The sweep runs before listening starts, and its errors are only logged, so it never
            // fails Start.
            SweepStalePdfOutput(_pdfPath);
            
            // Initialize the printer
            InitPrinter(_jobFolderPath, _cancellationTokenSource.Token);

            _logger.Info($"{nameof(PrintingService)} started successfully. Jobs: '{_jobFolderPath}', Output: '{_pdfPath}'.",
                flush: true);

            // This is set only after every step succeeded, so a Start that throws can be called
            // again.
            _started = true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to start {nameof(PrintingService)}.");
            throw;
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        if (!_started)
        {
            return;
        }

        _logger.Trace("Stopping PrintingService...");

        try
        {
            // Listening stops and the handlers are detached first, so no new event queues or
            // publishes a job while the state below is torn down.
            _printJobManager.StopListen();
            _printJobManager.JobStarted -= OnPrintJobStarted;
            _printJobManager.JobCompleted -= OnPrintJobCompleted;
            _printJobManager.JobAborted -= OnPrintJobAborted;

            _cancellationTokenSource?.Cancel();
            // This ends the worker's loop once the queue drains. After it, the collection accepts
            // no more items, which is why Start creates a new one.
            _completedPrintJobs.CompleteAdding();
            _activeProcessingJobs.Clear();
            _knownJobs.Clear();
            lock (_publicationsLock)
            {
                _publications.Clear();
            }
            
            // With no worker task the check counts as done and nothing is logged. A worker still
            // running after the timeout is only logged; Stop carries on.
            if (!(_processCompletedJobsTask?.Wait(StopProcessingTaskTimeout) ?? true))
            {
                _logger.Warn($"Failed to stop process completed jobs task for '{StopProcessingTaskTimeout}'.");
            }

            _cancellationTokenSource = null;

            _logger.Debug("PrintingService stopped successfully.");

            // This is set only at the end, so a Stop that throws leaves the service marked as
            // started.
            _started = false;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to stop {nameof(PrintingService)}.");
            throw;
        }
    }

    /// <inheritdoc />
    public void CancelActiveJob(string jobKey)
    {
        // Only jobs the manager reports as started can be cancelled; an unknown key does nothing.
        var startedJobs = _printJobManager.GetStartedJobs();
        var jobToCancel = startedJobs.FirstOrDefault(x => x.JobKey == jobKey);
        if (jobToCancel != null)
        {
            CancelActiveJob(jobToCancel);
        }
    }

    /// <inheritdoc />
    public bool IsJobKnown(string jobKey)
    {
        // Not running anything there could lose to a restart; answer "known".
        if (!_started)
        {
            return true;
        }

        // Being converted right now, including a rasterized retry.
        if (_activeProcessingJobs.ContainsKey(jobKey))
        {
            return true;
        }

        // A known job is alive while its files exist.
        if (!_knownJobs.TryGetValue(jobKey, out var printJob))
        {
            return false;
        }

        try
        {
            return _printJobManager.HasJobFiles(printJob);
        }
        catch (Exception ex)
        {
            // When the job's files cannot be checked, it is kept rather than forgotten by accident.
            _logger.Warn(ex, $"Failed to probe print job liveness for '{jobKey}'.");
            return true;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Initializes the printer by setting up job monitoring and processing existing jobs.
    /// </summary>
    /// <param name="jobsFolderPath">Path to the printer jobs folder.</param>
    /// <param name="cancellationToken">Cancellation token to stop initialization.</param>
    private void InitPrinter(string jobsFolderPath, CancellationToken cancellationToken)
    {
        try
        {
            _logger.Trace("Initializing printer...");
            
            // Initializes the print job manager
            _printJobManager.Init(jobsFolderPath, cancellationToken);

            // Process existing active jobs
            ProcessExistingJobs(cancellationToken);
            
            // Handlers attach after the existing jobs were handled and before listening starts, so
            // no event is lost in between. A started job seen both by the scan and by an event is
            // published once, because ClaimPublication refuses a second record.
            _printJobManager.JobStarted += OnPrintJobStarted;
            _printJobManager.JobCompleted += OnPrintJobCompleted;
            _printJobManager.JobAborted += OnPrintJobAborted;

            // Start listening to print jobs
            _printJobManager.StartListen();

            // Start processing completed jobs task
            _processCompletedJobsTask = Task.Run(() => ProcessCompletedPrintJobsWorker(cancellationToken), cancellationToken);
            _processCompletedJobsTask.WaitUntilRun(cancellationToken);

            _logger.Trace("Printer initialization completed successfully.");
        }
        catch (OperationCanceledException)
        {
            _logger.Debug($"Printer initialization has been canceled.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to initialize printer.");
            throw;
        }
    }

    /// <summary>
    /// Processes existing print jobs that were present when the service started.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to stop processing.</param>
    private void ProcessExistingJobs(CancellationToken cancellationToken)
    {
        _logger.Trace($"Starting to process existing print jobs...");

        var startedJobs = _printJobManager.GetStartedJobs();
        if (startedJobs.Count > 0)
        {
            _logger.Debug($"Found {startedJobs.Count} started print jobs to process.");

            // Started jobs are published before ended ones are queued, so their records already
            // exist when the worker reaches the ended ones.
            foreach (var printJob in startedJobs)
            {
                ProcessNewPrintJob(printJob, cancellationToken);
            }
        }

        // Completed and aborted jobs share one queue, and the worker tells them apart by
        // IsAborted. The queue is drained only once InitPrinter starts the worker task.
        var completedJobs = _printJobManager.GetCompletedJobs().Concat(_printJobManager.GetAbortedJobs()).ToList();
        if (completedJobs.Count == 0)
        {
            return;
        }

        _logger.Debug($"Found {completedJobs.Count} completed or aborted print jobs to process.");

        foreach (var printJob in completedJobs)
        {
            EnqueueEndedPrintJob(printJob, cancellationToken);
        }

        if (cancellationToken.IsCancellationRequested)
        {
            _logger.Debug($"Process existing print jobs has been cancelled.");
            return;
        }

        _logger.Trace($"Process existing print jobs completed.");
    }

    /// <summary>
    /// Event handler for when a print job starts.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="eventArgs">The event data containing information about the print job.</param>
    private void OnPrintJobStarted(object? sender, PrintJobEventArgs eventArgs)
    {
        ProcessNewPrintJob(eventArgs.PrintJob, _cancellationTokenSource?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// Event handler for when a print job is completed.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="eventArgs">The event data containing information about the print job.</param>
    private void OnPrintJobCompleted(object? sender, PrintJobEventArgs eventArgs)
    {
        EnqueueEndedPrintJob(eventArgs.PrintJob, _cancellationTokenSource?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// Event handler for when a print job is aborted.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="eventArgs">The event data containing information about the print job.</param>
    private void OnPrintJobAborted(object? sender, PrintJobEventArgs eventArgs)
    {
        EnqueueEndedPrintJob(eventArgs.PrintJob, _cancellationTokenSource?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// Hands an ended job to the converter queue, whether it completed or was aborted.
    /// An aborted job still owes its uploader an event that carries the failure.
    /// </summary>
    /// <param name="printJob">The print job details.</param>
    /// <param name="cancellationToken">Cancellation token to stop processing.</param>
    private void EnqueueEndedPrintJob(PrintJob printJob, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            _logger.Info($"Print job {(printJob.IsAborted ? "aborted" : "completed")}: '{printJob.JobFilePath}'.",
                flush: true);

            // The job is remembered before it is queued, so IsJobKnown reports it while it waits.
            _knownJobs[printJob.JobKey] = printJob;
            // Cancellation here lands in the OperationCanceledException handler. An Add after Stop
            // has completed the queue throws and lands in the general handler instead.
            _completedPrintJobs.Add(printJob, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.Debug($"Ended print job '{printJob.JobFilePath}' processing has been cancelled.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to process print job event: '{printJob.JobFilePath}'.");
        }
    }

    /// <summary>
    /// Processes a new print job and raises the print started event.
    /// </summary>
    /// <param name="printJob">The print job details.</param>
    /// <param name="cancellationToken">Cancellation token to stop processing.</param>
    private void ProcessNewPrintJob(PrintJob printJob, CancellationToken cancellationToken)
    {
        EnsureJobFolderPathSet();

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        _logger.Trace($"Print job started: '{printJob.JobFilePath}'.");

        // A job that is already published, or has already ended with a file left behind,
        // is never published again.
        if (!ClaimPublication(printJob))
        {
            return;
        }

        PublishPrintJob(printJob);
    }

    /// <summary>
    /// Claims the right to publish a job, exactly once. Under the publications lock:
    ///   - A job that already has a record is not published again.
    ///   - A job whose files are already gone is not registered, since it has already ended.
    /// </summary>
    /// <param name="printJob">The print job whose started event just arrived.</param>
    /// <returns>True when the started event should be published; false otherwise.</returns>
    private bool ClaimPublication(PrintJob printJob)
    {
        lock (_publicationsLock)
        {
            // A record exists while the job is published, after an abort was recorded for it, or
            // as a guard left by ForgetJob when its files survived deletion.
            if (_publications.ContainsKey(printJob.JobKey))
            {
                _logger.Debug($"Print job '{printJob.JobFilePath}' is published already, " +
                              $"or ended with a file left behind; its started event publishes nothing.");
                return false;
            }

            // The file check and the new record happen in one lock step. A concurrent ForgetJob
            // therefore cannot drop a record between them and let a late started event publish a
            // job that already ended.
            if (!_printJobManager.HasJobFiles(printJob))
            {
                _logger.Debug($"Print job '{printJob.JobFilePath}' ended, and its files were " +
                              $"deleted, before its started event was handled.");
                return false;
            }

            _publications[printJob.JobKey] = new JobPublication();
            _knownJobs[printJob.JobKey] = printJob;
            return true;
        }
    }

    /// <summary>
    /// Publishes a job whose claim was won: raises the print started event, then reports
    /// the failure recorded for the job, if any.
    /// </summary>
    /// <param name="printJob">The print job whose claim was won.</param>
    private void PublishPrintJob(PrintJob printJob)
    {
        try
        {
            var pdfFileName = GenerateJobPdfFileName(printJob);

            // Print started event is triggered when the printer starts processing a new print job.
            _logger.Trace($"Invoking {nameof(OnPrintStarted)} event for JobId: {printJob.JobId}, JobFile: '{printJob.JobFilePath}'.");
            // A handler exception is caught below, so publishing still goes on to the failure
            // check.
            OnPrintStarted?.Invoke(this, new PrintEventArgs(printJob.JobKey, pdfFileName));

            _logger.Info($"Successfully processed new print job: '{printJob.JobFilePath}'.",
                flush: true);
        }
        catch (OperationCanceledException)
        {
            _logger.Debug($"Print job started '{printJob.JobFilePath}' processing has been cancelled.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to process started print job: '{printJob.JobFilePath}'.");
        }

        // An abort may have been recorded while the started event was raised; report it now.
        if (MarkRaisedAndFindFailure(printJob) is { } failure)
        {
            ForgetJob(printJob);
            RaisePrintError(printJob, failure);
        }
    }

    /// <summary>
    /// Marks a published job as raised and reads the failure recorded for it, if an end
    /// event already arrived. Both halves run under the publications lock.
    /// </summary>
    /// <param name="printJob">The published print job that just finished its publication.</param>
    /// <returns>The failure recorded for the job, or null when none was recorded.</returns>
    private PrintJobAbortedException? MarkRaisedAndFindFailure(PrintJob printJob)
    {
        lock (_publicationsLock)
        {
            // No record means the job was forgotten, or the service stopped, while the event was
            // being raised; there is nothing to mark or report.
            if (!_publications.TryGetValue(printJob.JobKey, out var publication))
            {
                return null;
            }

            // This is set even when the handler threw, so a later abort raises its error directly
            // instead of waiting on a start that has already finished.
            publication.IsRaised = true;
            return publication.Failure;
        }
    }

    /// <summary>
    /// Processes a completed print job and raises the print completed event.
    /// </summary>
    /// <param name="printJob">The print job details.</param>
    /// <param name="cancellationToken">Cancellation token to stop processing.</param>
    private void ProcessCompletedPrintJob(PrintJob printJob, CancellationToken cancellationToken)
    {
        EnsureJobFolderPathSet();
        EnsurePdfPathSet();

        _logger.Trace($"Processing completed print job: '{printJob.JobFilePath}'.");

        try
        {
            var xpsFilePath = printJob.XpsFilePath;
            var pdfFileName = GenerateJobPdfFileName(printJob);
            // One folder per job key keeps apart the PDFs of jobs with the same document name, and
            // lets a failure delete just this job's output.
            var jobPdfFolderPath = Path.Combine(_pdfPath, printJob.JobKey);
            var pdfFilePath = Path.Combine(jobPdfFolderPath, pdfFileName);

            // Check if XPS file exists
            if (!File.Exists(xpsFilePath))
            {
                // A PrintingFailureException makes the worker delete the job and raise
                // OnPrintError.
                throw new PrintingFailureException($"XPS file not found: '{xpsFilePath}'. The printer failed to generate the document.");
            }

            // Check if XPS file is not empty
            var xpsFileInfo = new FileInfo(xpsFilePath);
            if (xpsFileInfo.Length == 0)
            {
                throw new PrintingFailureException($"XPS file is empty: '{xpsFilePath}'. The printer failed to generate the document content.");
            }

            // The preference is read for each job, so a change applies to the next conversion.
            var isPrintDocumentsAsImages = _printPreferencesProvider.PrintDocumentsAsImages;
            _logger.Trace($"Print documents as images preference is '{isPrintDocumentsAsImages}'.");
            
            // Create directory for PDF file
            Directory.CreateDirectory(jobPdfFolderPath);

            // Convert XPS to PDF, with a rasterized retry when the vector conversion hangs,
            // sharing one budget between both attempts
            try
            {
                isPrintDocumentsAsImages = ConvertWithRasterizedRetry(xpsFilePath, pdfFilePath,
                    isPrintDocumentsAsImages, cancellationToken);
            }
            catch
            {
                // Fail with a clean folder, so no partial result is left behind
                SafeDeleteJobPdfFolder(jobPdfFolderPath);
                throw;
            }

            _logger.Info($"Successfully converted XPS to PDF: '{pdfFilePath}'. Rasterize: {isPrintDocumentsAsImages}.",
                flush: true);

            // Print completed event is triggered when the printer completes processing a print job
            _logger.Trace($"Invoking {nameof(OnPrintCompleted)} event for JobId: {printJob.JobId}, JobFile: '{printJob.JobFilePath}'.");
            // The flag reports the mode actually used, which is true after a rasterized retry even
            // when the preference was off.
            OnPrintCompleted?.Invoke(this, new PrintCompletedEventArgs(printJob.JobKey, pdfFilePath, isPrintDocumentsAsImages));

            _logger.Trace($"Successfully processed completed print job: '{printJob.JobFilePath}'.");
        }
        catch (OperationCanceledException)
        {
            // It is rethrown so the worker can tell a cancellation from a failure.
            _logger.Warn($"Processing completed print job: '{printJob.JobFilePath}' cancelled.");
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, $"Processing completed print job: '{printJob.JobFilePath}' failed.");
            throw;
        }
    }

    /// <summary>
    /// Converts the XPS to PDF and retries it rasterized when the vector conversion timed out.
    /// The retry only runs while part of the same overall <see cref="XpsToPdfConversionBudget"/>
    /// is still left.
    /// </summary>
    /// <param name="xpsFilePath">Path of the source XPS document.</param>
    /// <param name="pdfFilePath">Path of the PDF file to create.</param>
    /// <param name="rasterizeAsImages">Whether the first attempt renders pages as images.</param>
    /// <param name="cancellationToken">Cancellation token to stop the conversion.</param>
    /// <returns>Whether the document was actually rendered as images.</returns>
    private bool ConvertWithRasterizedRetry(
        string xpsFilePath,
        string pdfFilePath,
        bool rasterizeAsImages,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        // A rasterized first attempt gets the whole budget, because the retry below only runs
        // in the vector mode. A vector attempt gets the tighter first-attempt timeout, so its
        // retry has budget left.
        var firstAttemptTimeout = rasterizeAsImages
            ? XpsToPdfConversionBudget
            : XpsToPdfFirstAttemptTimeout;
        var outcome = _xpsToPdfConverter.Convert(xpsFilePath, pdfFilePath, rasterizeAsImages,
            firstAttemptTimeout, cancellationToken);

        // The rasterized retry runs only after a vector attempt timed out and while time is left
        // in the shared budget; a conversion that failed rather than timed out is never retried.
        // For example, with a 120 s budget and a first attempt that gives up after 45 s, the retry
        // gets about 75 s. A first-attempt timeout at or above the budget leaves nothing, so no
        // retry happens.
        if (outcome == XpsToPdfConversionOutcome.TimedOut
            && !rasterizeAsImages
            && (XpsToPdfConversionBudget - stopwatch.Elapsed) is var retryBudget && retryBudget > TimeSpan.Zero)
        {
            _logger.Warn($"Conversion of '{xpsFilePath}' did not finish within '{firstAttemptTimeout}'; " +
                         $"retrying rasterized with '{retryBudget}' of the budget left.");
            // The timed-out attempt may have left a partial PDF at the same path; it is removed
            // before the retry writes there.
            SafeDeleteFile(pdfFilePath);
            rasterizeAsImages = true;
            outcome = _xpsToPdfConverter.Convert(xpsFilePath, pdfFilePath, rasterizeAsImages,
                retryBudget, cancellationToken);
        }

        // Only Converted returns, carrying the mode that actually produced the PDF. A timeout
        // after the retry, or one with no budget left for it, throws just like any other failed
        // outcome.
        return outcome switch
        {
            XpsToPdfConversionOutcome.Converted => rasterizeAsImages,
            XpsToPdfConversionOutcome.TimedOut => throw new XpsToPdfConversionFailureException(
                $"Conversion of xps '{xpsFilePath}' to pdf '{pdfFilePath}' " +
                $"did not finish within '{XpsToPdfConversionBudget}' (rasterized: {rasterizeAsImages})."),
            _ => throw new XpsToPdfConversionFailureException(
                $"Failed to convert xps '{xpsFilePath}' to pdf '{pdfFilePath}' (rasterized: {rasterizeAsImages}).")
        };
    }

    /// <summary>
    /// The worker that takes completed jobs and processes them, deleting each job after processing.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to stop processing.</param>
    private void ProcessCompletedPrintJobsWorker(CancellationToken cancellationToken)
    {
        try
        {
            // Each conversion holds one slot from before it starts until its finally block. The
            // loop blocks on Wait while both slots are taken, so at most two conversions run at
            // once.
            var processCompletedSemaphore = new SemaphoreSlim(2, 2); // max 2 parallel print jobs
            _logger.Trace($"Start loop for processing completed jobs (parallelism: {processCompletedSemaphore.CurrentCount})...");

            // IsCompleted becomes true only after Stop calls CompleteAdding and the queue is
            // empty.
            while (!_completedPrintJobs.IsCompleted)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Debug($"Processing completed jobs: Cancellation requested.");
                    break;
                }

                try
                {
                    // This blocks until a job arrives; cancellation throws here and ends the loop
                    // below.
                    var printJob = _completedPrintJobs.Take(cancellationToken);

                    // A job the user cancelled is deleted without being converted.
                    if (_printJobManager.IsJobDiscarded(printJob))
                    {
                        _logger.Debug($"Ended print job '{printJob.JobFilePath}' has been discarded.");
                        SafeDeletePrintJob(printJob);
                        continue;
                    }

                    // An aborted job has no document to convert, so it is failed right away
                    // without taking one of the parallel slots.
                    if (printJob.IsAborted)
                    {
                        FailAbortedPrintJob(printJob);
                        continue;
                    }

                    processCompletedSemaphore.Wait(cancellationToken); // limit parallel jobs to 2

                    var processingJobCts = new CancellationTokenSource();

                    // The job is registered before its conversion starts, so CancelActiveJob and
                    // IsProcessing see it while it runs.
                    _activeProcessingJobs.TryAdd(printJob.JobKey, processingJobCts);

                    var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, processingJobCts.Token);
                    // The task is not awaited. Every exception is handled inside it, and the
                    // finally always frees the slot and the job's token sources.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            try
                            {
                                ProcessCompletedPrintJob(printJob, linkedCts.Token);
                                // The job's files are deleted only after the completed event has
                                // been raised.
                                SafeDeletePrintJob(printJob);
                            }
                            catch (OperationCanceledException)
                            {
                                // A job cancelled by the user has its files deleted
                                if (_printJobManager.IsJobDiscarded(printJob))
                                {
                                    _logger.Debug($"Completed print job '{printJob.JobFilePath}' has been discarded.");
                                    SafeDeletePrintJob(printJob);
                                }
                            }
                            catch (XpsToPdfConversionFailureException vectorFailure)
                            {
                                _logger.Error(vectorFailure, $"Conversion failed for print job '{printJob.JobFilePath}'.");
                                SafeDeletePrintJob(printJob);
                                OnPrintError?.Invoke(this, new PrintErrorEventArgs(printJob.JobKey, vectorFailure));
                            }
                            catch (PrintingFailureException printingFailure)
                            {
                                _logger.Error(printingFailure, $"Printing failed for print job '{printJob.JobFilePath}'.");
                                SafeDeletePrintJob(printJob);
                                OnPrintError?.Invoke(this, new PrintErrorEventArgs(printJob.JobKey, printingFailure));
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Failed to process completed print job.");
                            SafeDeletePrintJob(printJob);
                            OnPrintError?.Invoke(this, new PrintErrorEventArgs(printJob.JobKey, ex));
                        }
                        finally
                        {
                            // The entry is removed only if it is still there, since Stop may
                            // already have cleared the map.
                            if (_activeProcessingJobs.TryRemove(printJob.JobKey, out var cts))
                            {
                                cts.Dispose();
                            }

                            linkedCts.Dispose();
                            processCompletedSemaphore.Release();
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    _logger.Debug($"Processing completed jobs: Cancellation requested.");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Loop for processing completed jobs failed.");
            return;
        }

        _logger.Info($"Loop for processing completed jobs stopped.", flush: true);
    }

    /// <summary>
    /// Fails a job whose document was interrupted: the error is reported in place of a
    /// completion event, whether the job already published its start event or not.
    /// The failure is remembered under the job key, so a start event still being raised
    /// reports it when it finishes.
    /// </summary>
    /// <param name="printJob">The aborted print job.</param>
    private void FailAbortedPrintJob(PrintJob printJob)
    {
        // AbortReason may be null, and the message then reads "was aborted".
        var reason = printJob.AbortReason ?? "aborted";
        _logger.Warn($"Print job '{printJob.JobFilePath}' was {reason} before its document was complete; " +
                     $"failing its upload without converting it.");

        var failure = new PrintJobAbortedException(
            $"Print job '{printJob.JobFilePath}' was {reason} before its document was complete.");

        // Deleted on its own, rather than through 'SafeDeletePrintJob', so the job is only
        // forgotten once its failure has been reported.
        DeletePrintJobFiles(printJob);

        bool isPublished;
        bool isRaised;
        lock (_publicationsLock)
        {
            // The three outcomes are: never published, published and already raised, or still
            // being raised on another thread. IsRaised is read and Failure is stored in one lock
            // step, and MarkRaisedAndFindFailure does the mirror step, so exactly one side raises
            // the error.
            isPublished = _publications.TryGetValue(printJob.JobKey, out var publication);

            // Record the failure, creating the record when the job was never published.
            var job = publication ?? new JobPublication();
            _publications[printJob.JobKey] = job;
            isRaised = job.IsRaised;
            job.Failure = failure;
        }

        if (!isPublished)
        {
            // The job never published its start, so it is published now. PublishPrintJob raises
            // the started event, then finds the failure recorded above and raises the error, in
            // that order.
            PublishPrintJob(printJob);
        }
        else if (isRaised)
        {
            ForgetJob(printJob);
            RaisePrintError(printJob, failure);
        }
        // else: the start event raises the error when it finds the failure recorded above.
    }

    /// <summary>
    /// Raises the print error event for a job that failed, logging any error a handler throws.
    /// </summary>
    /// <param name="printJob">The failed print job.</param>
    /// <param name="exception">The failure to report.</param>
    private void RaisePrintError(PrintJob printJob, Exception exception)
    {
        try
        {
            OnPrintError?.Invoke(this, new PrintErrorEventArgs(printJob.JobKey, exception));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to report the failed print job: '{printJob.JobFilePath}'.");
        }
    }

    /// <summary>
    /// Cancels a print job on user request. The job is marked as discarded, so it is deleted
    /// instead of converted, and a conversion already running for it is cancelled.
    /// </summary>
    /// <param name="jobToCancel">The print job to cancel.</param>
    private void CancelActiveJob(PrintJob jobToCancel)
    {
        // The job is marked before its token is cancelled, so the worker's cancellation handler
        // sees it as discarded and deletes its files. A job still waiting in the queue is deleted
        // when the worker takes it.
        _printJobManager.MarkJobDiscarded(jobToCancel);

        if (_activeProcessingJobs.TryGetValue(jobToCancel.JobKey, out var cts))
        {
            cts.Cancel();
        }
    }

    /// <summary>
    /// Safely deletes a print job, logging any errors that occur during deletion.
    /// </summary>
    /// <param name="printJob">The print job details.</param>
    private void SafeDeletePrintJob(PrintJob printJob)
    {
        DeletePrintJobFiles(printJob);

        ForgetJob(printJob);
    }

    /// <summary>
    /// Deletes the files of a print job, logging any error that occurs during deletion
    /// instead of letting it stop the caller.
    /// </summary>
    /// <param name="printJob">The print job to delete.</param>
    private void DeletePrintJobFiles(PrintJob printJob)
    {
        try
        {
            _printJobManager.DeleteJob(printJob);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to delete print job: '{printJob.JobFilePath}'.");
        }
    }

    /// <summary>
    /// Retires a job once its end has been seen: the remembered job goes, and so does the
    /// publication record, when its end left nothing behind. When files are still there,
    /// the record stays as a guard instead, so a started event still on its way publishes nothing.
    /// </summary>
    /// <param name="printJob">The print job that ended.</param>
    private void ForgetJob(PrintJob printJob)
    {
        lock (_publicationsLock)
        {
            _knownJobs.TryRemove(printJob.JobKey, out _);

            // HasJobFiles is called under the lock, so the choice to drop or keep the record
            // cannot interleave with ClaimPublication.
            if (!HasJobFilesLeft(printJob))
            {
                _publications.Remove(printJob.JobKey);
                return;
            }

            _logger.Warn($"Print job '{printJob.JobFilePath}' kept a file through its delete; " +
                         $"it stays recorded, so a started event still to come publishes nothing.");

            // A started event still on its way finds the record kept here and publishes nothing.
            _publications.TryAdd(printJob.JobKey, new JobPublication());
        }
    }

    /// <summary>
    /// Whether the job left a file behind. A check that fails returns true, so the job
    /// keeps its guard record.
    /// </summary>
    /// <param name="printJob">The print job that just ended.</param>
    private bool HasJobFilesLeft(PrintJob printJob)
    {
        try
        {
            return _printJobManager.HasJobFiles(printJob);
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, $"Failed to check whether print job '{printJob.JobFilePath}' has files left.");
            return true;
        }
    }

    /// <summary>
    /// Deletes folders and files in the output directory that are older than
    /// <see cref="StalePdfOutputMaximumLifeTime"/>, once at the start of the service.
    /// </summary>
    /// <param name="pdfPath">The PDF output directory.</param>
    private void SweepStalePdfOutput(string pdfPath)
    {
        try
        {
            // The cut-off is computed once for the whole sweep. With the five-day lifetime,
            // anything last written before now minus five days is removed.
            var olderThan = DateTime.UtcNow - StalePdfOutputMaximumLifeTime;

            // Only top-level entries are checked. A folder is judged by its own last-write time
            // and deleted with all of its contents.
            foreach (var directoryPath in Directory.EnumerateDirectories(pdfPath))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(directoryPath) < olderThan)
                    {
                        Directory.Delete(directoryPath, recursive: true);
                        _logger.Info($"Deleted stale PDF output folder: '{directoryPath}'.", flush: true);
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    _logger.Debug($"Stale PDF output folder is already gone: '{directoryPath}'.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Failed to delete stale PDF output folder: '{directoryPath}'.");
                }
            }

            foreach (var filePath in Directory.EnumerateFiles(pdfPath))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(filePath) < olderThan)
                    {
                        File.Delete(filePath);
                        _logger.Info($"Deleted stale PDF output file: '{filePath}'.", flush: true);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Failed to delete stale PDF output file: '{filePath}'.");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to sweep stale PDF output at '{pdfPath}'.");
        }
    }

    /// <summary>
    /// Safely deletes the PDF folder of a job whose conversion failed, so no partial
    /// result is left behind.
    /// </summary>
    /// <param name="jobPdfFolderPath">Path of the job's PDF folder.</param>
    private void SafeDeleteJobPdfFolder(string jobPdfFolderPath)
    {
        try
        {
            if (Directory.Exists(jobPdfFolderPath))
            {
                Directory.Delete(jobPdfFolderPath, recursive: true);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to delete PDF folder of failed print job: '{jobPdfFolderPath}'.");
        }
    }

    /// <summary>
    /// Safely deletes a file that a killed conversion may have left behind, so the folder
    /// never leaves a half-written result next to the retried one.
    /// </summary>
    /// <param name="filePath">Path of the file to remove.</param>
    private void SafeDeleteFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Failed to delete partial output of a killed conversion: '{filePath}'.");
        }
    }

    /// <summary>
    /// Generates a PDF file name based on the print job's document name.
    /// </summary>
    /// <param name="printJob">The print job details.</param>
    /// <returns>The generated PDF file name.</returns>
    private string GenerateJobPdfFileName(PrintJob printJob)
    {
        return  DocumentNameUtils.GetPdfFileName(printJob.DocumentName);
    }
    
    /// <summary>
    /// After this returns, the compiler treats _jobFolderPath as non-null; an empty path throws as
    /// well.
    /// </summary>
    [MemberNotNull(nameof(_jobFolderPath))]
    private void EnsureJobFolderPathSet()
    {
        if (string.IsNullOrEmpty(_jobFolderPath))
        {
            throw new InvalidOperationException($"'{nameof(_jobFolderPath)}' path is not set.");
        }
    }
    
    [MemberNotNull(nameof(_pdfPath))]
    private void EnsurePdfPathSet()
    {
        if (string.IsNullOrEmpty(_pdfPath))
        {
            throw new InvalidOperationException($"'{nameof(_pdfPath)}' path is not set.");
        }
    }

    /// <summary>
    /// What was learned about one job: whether its started event already raised, and the
    /// failure recorded for it, if any.
    /// </summary>
    private sealed class JobPublication
    {
        /// <summary>
        /// Set once the started event has been raised, even if its handler threw.
        /// </summary>
        public bool IsRaised { get; set; }

        /// <summary>
        /// Set by FailAbortedPrintJob. Whichever of that method and PublishPrintJob sees both this
        /// and IsRaised reports the failure.
        /// </summary>
        public PrintJobAbortedException? Failure { get; set; }
    }
}
