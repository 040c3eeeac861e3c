/*
 * Tracks print jobs through marker files in one folder. JSON files ending .started.json,
 * .completed.json or .aborted.json mark each stage, and an empty .discarded file with the same
 * base name flags a job. Init must run first: it sets the folder that the other members require
 * and purges stale jobs and surplus XPS files. StartListen attaches three FileSystemWatchers whose
 * Created handlers read each new marker with retries and raise the matching event. DeleteJob
 * removes a job's markers and temporary XPS but leaves the original XPS, which the retention pass
 * keeps until it is too old or too many remain.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using IxraRia.Common.Logging;

namespace IxraRia.Printer.External.Win
{
    public class PrintJobManager : IPrintJobManager, IDisposable
    {
        #region Constants
        /// <summary>
        /// Init purges started markers whose creation time is older than this, and it purges
        /// discarded ones of any age.
        /// </summary>
        private static readonly TimeSpan PrintJobMaximumLifeTime = TimeSpan.FromMinutes(60);
        /// <summary>
        /// CleanupRetainedXpsFiles deletes an unreferenced XPS whose last write is older than five
        /// days, whatever the file count.
        /// </summary>
        private static readonly TimeSpan RetainedXpsMaximumLifeTime = TimeSpan.FromDays(5);
        /// <summary>
        /// At most this many unreferenced XPS files survive a retention pass, and the oldest by
        /// last write are deleted first.
        /// </summary>
        private static readonly int RetainedXpsMaxFiles = 10;

        /// <summary>
        /// A job's marker names are its base name plus one of these suffixes, and
        /// GetJobFileBaseName strips them to find the sibling markers.
        /// </summary>
        private static readonly string StartedJobFileExtension = ".started.json";
        private static readonly string CompletedJobFileExtension = ".completed.json";
        private static readonly string AbortedJobFileExtension = ".aborted.json";
        /// <summary>
        /// The discarded marker is an empty flag file, so it has no .json suffix and none of the
        /// watcher or reader masks match it.
        /// </summary>
        private static readonly string DiscardedJobFileExtension = ".discarded";
        /// <summary>
        /// Temporary XPS copies end with this suffix; retention skips them, and they are deleted
        /// together with their job.
        /// </summary>
        private static readonly string TempXpsFileExtension = ".temp.xps";

        private static readonly string StartedJobFileMask = $"*{StartedJobFileExtension}";
        private static readonly string CompletedJobFileMask = $"*{CompletedJobFileExtension}";
        private static readonly string AbortedJobFileMask = $"*{AbortedJobFileExtension}";
        /// <summary>
        /// Matches every XPS in the folder, temporary copies included, and GetRetainedXpsCandidates
        /// then filters those out by suffix.
        /// </summary>
        private static readonly string XpsFileMask = "*.xps";
        #endregion

        #region Fields
        private readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// There is one watcher per marker kind; each exists from construction but raises events
        /// only between StartListen and StopListen.
        /// </summary>
        private readonly FileSystemWatcher _printJobStartedWatcher = new FileSystemWatcher();
        private readonly FileSystemWatcher _printJobCompletedWatcher = new FileSystemWatcher();
        private readonly FileSystemWatcher _printJobAbortedWatcher = new FileSystemWatcher();

        /// <summary>
        /// Set only by Init, and every sibling path builder combines its file names with this
        /// folder.
        /// </summary>
        private string _jobsFolderPath;
        /// <summary>
        /// Each StartListen recreates this source and StopListen cancels it; while it is null, the
        /// handlers and DeleteJob use CancellationToken.None.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Makes a second StartListen throw and turns StopListen into a no-op when nothing is
        /// listening.
        /// </summary>
        private bool _isListenStarted;
        #endregion
        #region Events

        /// <summary>
        /// Each event is raised from the matching watcher's Created handler after a two-second
        /// pause and a successful read, and that handler catches and logs any exception a
        /// subscriber throws.
        /// </summary>
        public event EventHandler<PrintJobEventArgs>? JobStarted;

        public event EventHandler<PrintJobEventArgs>? JobCompleted;

        public event EventHandler<PrintJobEventArgs>? JobAborted;
        #endregion
        #region Methods

        /// <summary>
        /// Must be called before the other members. It creates the folder if missing, then removes
        /// obsolete started jobs and only after that excess retained XPS files, so the retention
        /// pass sees just the markers that survived the purge.
        /// </summary>
        public void Init(string jobsFolderPath, CancellationToken cancellationToken)
        {
            _jobsFolderPath = jobsFolderPath;
            Directory.CreateDirectory(_jobsFolderPath);
            _logger.Info(
                $"Original XPS files are retained for support in '{_jobsFolderPath}'. " +
                    $"Retention: {RetainedXpsMaximumLifeTime.TotalDays:0} days, max files: {RetainedXpsMaxFiles}.");
            CleanupObsoleteJobs(PrintJobMaximumLifeTime, cancellationToken);
            CleanupRetainedXpsFiles(cancellationToken);
        }
        /// <summary>
        /// Each of these three reads the current markers of one kind, logging and skipping
        /// unreadable files; only the aborted ones get IsAborted set.
        /// </summary>
        public IReadOnlyCollection<PrintJob> GetStartedJobs()
            => ReadJobs(StartedJobFileMask, "started", isAborted: false);
        public IReadOnlyCollection<PrintJob> GetCompletedJobs()
            => ReadJobs(CompletedJobFileMask, "completed", isAborted: false);
        public IReadOnlyCollection<PrintJob> GetAbortedJobs()
            => ReadJobs(AbortedJobFileMask, "aborted", isAborted: true);

        /// <summary>
        /// Lists the XPS files that no marker references, sorted by path ignoring case rather than
        /// by age, and this scan cannot be cancelled.
        /// </summary>
        public IReadOnlyCollection<string> GetRetainedXpsFiles()
        {
            EnsureInitialized();

            return GetRetainedXpsCandidates(CancellationToken.None)
                .Select(fileInfo => fileInfo.FullName)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Requires Init first and throws if already listening. Handlers are attached here and
        /// detached in StopListen, so a stop and start cycle leaves exactly one subscription per
        /// watcher.
        /// </summary>
        public void StartListen()
        {
            if (_isListenStarted)
                throw new InvalidOperationException("Listen events already started");

            EnsureInitialized();

            // Handlers read this token when their event fires, and cancelling it in StopListen
            // ends their read retries.
            _cancellationTokenSource = new CancellationTokenSource();

            _logger.Trace($"Setting up print job start watcher for: {_jobsFolderPath}");
            _printJobStartedWatcher.Path = _jobsFolderPath;
            // Only the Created event is handled, so a marker rewritten in place or renamed into
            // the mask raises no job event.
            _printJobStartedWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime;
            _printJobStartedWatcher.Filter = StartedJobFileMask;
            _printJobStartedWatcher.Created += OnPrintJobStartedWatcherCreated;
            _printJobStartedWatcher.EnableRaisingEvents = true;

            _logger.Trace($"Setting up print job complete watcher for: {_jobsFolderPath}");
            _printJobCompletedWatcher.Path = _jobsFolderPath;
            _printJobCompletedWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime;
            _printJobCompletedWatcher.Filter = CompletedJobFileMask;
            _printJobCompletedWatcher.Created += OnPrintJobCompletedWatcherCreated;
            _printJobCompletedWatcher.EnableRaisingEvents = true;

            _logger.Trace($"Setting up print job abort watcher for: {_jobsFolderPath}");
            _printJobAbortedWatcher.Path = _jobsFolderPath;
            _printJobAbortedWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime;
            _printJobAbortedWatcher.Filter = AbortedJobFileMask;
            _printJobAbortedWatcher.Created += OnPrintJobAbortedWatcherCreated;
            _printJobAbortedWatcher.EnableRaisingEvents = true;

            _isListenStarted = true;
        }

        /// <summary>
        /// Returns at once when not listening, so repeated calls, or Dispose after StopListen, do
        /// nothing more.
        /// </summary>
        public void StopListen()
        {
            if (!_isListenStarted)
                return;

            _logger.Trace($"Disabling print job start watcher...");
            _printJobStartedWatcher.EnableRaisingEvents = false;
            _printJobStartedWatcher.Created -= OnPrintJobStartedWatcherCreated;

            _logger.Trace($"Disabling print job complete watcher...");
            _printJobCompletedWatcher.EnableRaisingEvents = false;
            _printJobCompletedWatcher.Created -= OnPrintJobCompletedWatcherCreated;

            _logger.Trace($"Disabling print job abort watcher...");
            _printJobAbortedWatcher.EnableRaisingEvents = false;
            _printJobAbortedWatcher.Created -= OnPrintJobAbortedWatcherCreated;

            // Cancelling makes in-flight handlers stop at their next read attempt, and clearing
            // the source makes later calls fall back to CancellationToken.None.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;

            _isListenStarted = false;
        }
        /// <summary>
        /// Creates the empty .discarded sibling only if the job's own marker file still exists.
        /// Failures, including a call made before Init, are logged rather than thrown, and a
        /// discarded job that still has a started marker is removed by the next Init.
        /// </summary>
        public void MarkJobDiscarded(PrintJob printJob)
        {
            MarkJobFileDiscarded(printJob.JobFilePath);
        }

        /// <summary>
        /// True if any of the started, completed or aborted siblings exists in the jobs folder; the
        /// .discarded flag does not count. Throws if JobFilePath ends with none of the known
        /// suffixes.
        /// </summary>
        public bool HasJobFiles(PrintJob printJob)
        {
            EnsureInitialized();

            return File.Exists(GetStartedJobFilePath(printJob.JobFilePath))
                || File.Exists(GetCompletedJobFilePath(printJob.JobFilePath))
                || File.Exists(GetAbortedJobFilePath(printJob.JobFilePath));
        }

        /// <summary>
        /// Looks for the .discarded sibling, built from the job's base name, in the jobs folder.
        /// </summary>
        public bool IsJobDiscarded(PrintJob printJob)
        {
            return IsJobFileDiscarded(printJob.JobFilePath);
        }

        /// <summary>
        /// Deletes the job's markers and temporary XPS, keeps the original XPS for retention, and
        /// then runs a retention pass.
        /// </summary>
        public void DeleteJob(PrintJob printJob)
        {
            CleanupJobFiles(printJob.JobFilePath, _cancellationTokenSource?.Token ?? CancellationToken.None);
        }

        public void Dispose()
        {
            StopListen();
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Each handler waits two seconds before the first read so the writer can finish the
        /// marker, and the retry loop covers longer locks. If the marker is deleted meanwhile, a
        /// warning is logged and no event is raised. Any other failure, including one thrown by a
        /// subscriber, is logged and swallowed, so it never reaches the watcher.
        /// </summary>
        private void OnPrintJobStartedWatcherCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                _logger.Info($"Print job started: '{e.FullPath}'.");
                Thread.Sleep(2000);

                var printJobInfo = DeserializePrintJobInfo(
                    e.FullPath,
                    _cancellationTokenSource?.Token ?? CancellationToken.None);
                JobStarted?.Invoke(this, new PrintJobEventArgs(new PrintJob(e.FullPath, printJobInfo)));
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Processing the started print job was cancelled: '{e.FullPath}'.");
            }
            catch (FileNotFoundException)
            {
                _logger.Warn($"Print job started marker was gone before it was read: '{e.FullPath}'.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to process the started print job: '{e.FullPath}'");
            }
        }
        /// <summary>
        /// Unlike the started handler, this one sends a vanished file to the general catch, where
        /// it is logged as an error.
        /// </summary>
        private void OnPrintJobCompletedWatcherCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                _logger.Info($"Print job completed: '{e.FullPath}'.");
                Thread.Sleep(2000);

                var printJobInfo = DeserializePrintJobInfo(
                    e.FullPath,
                    _cancellationTokenSource?.Token ?? CancellationToken.None);
                JobCompleted?.Invoke(
                    this,
                    new PrintJobEventArgs(new PrintJob(e.FullPath, printJobInfo)));
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Processing the completed print job was cancelled: '{e.FullPath}'.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to process the completed print job: '{e.FullPath}'");
            }
        }
        /// <summary>
        /// This handler has no cancellation branch, so a cancelled read is logged as an error.
        /// IsAborted is set here because the PrintJob constructor leaves it false, and AbortReason
        /// then exposes the marker's Reason.
        /// </summary>
        private void OnPrintJobAbortedWatcherCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                _logger.Warn($"Print job aborted: '{e.FullPath}'.");
                Thread.Sleep(2000);

                var printJobInfo = DeserializePrintJobInfo(
                    e.FullPath,
                    _cancellationTokenSource?.Token ?? CancellationToken.None);
                var printJob = new PrintJob(e.FullPath, printJobInfo)
                {
                    IsAborted = true
                };
                JobAborted?.Invoke(this, new PrintJobEventArgs(printJob));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to process the aborted print job: '{e.FullPath}'");
            }
        }

        /// <summary>
        /// Scans only the top level of the folder and reads each file with the default retries but
        /// no cancellation. Every job gets the given IsAborted value, and markerName only labels
        /// the log message.
        /// </summary>
        private List<PrintJob> ReadJobs(string jobFileMask, string markerName, bool isAborted)
        {
            EnsureInitialized();

            var jobFilePaths = Directory.GetFiles(_jobsFolderPath, jobFileMask, SearchOption.TopDirectoryOnly);
            var printJobs = new List<PrintJob>();

            foreach (var jobFilePath in jobFilePaths)
            {
                try
                {
                    var jobInfo = DeserializePrintJobInfo(jobFilePath, CancellationToken.None);
                    printJobs.Add(new PrintJob(jobFilePath, jobInfo)
                    {
                        IsAborted = isAborted
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Skipping {markerName} print job info '{jobFilePath}' which failed to deserialize.");
                }
            }

            return printJobs;
        }

        private void MarkJobFileDiscarded(string jobFilePath)
        {
            try
            {
                if (!File.Exists(jobFilePath))
                {
                    return;
                }

                _logger.Debug($"Marking job file '{jobFilePath}' discarded.");
                // File.Create truncates an existing flag, so marking a job twice still leaves one
                // empty file, and the using declaration closes the handle when the try block ends.
                using var _ = File.Create(GetDiscardedJobFilePath(jobFilePath));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to mark job '{jobFilePath}' as discarded.");
            }
        }

        /// <summary>
        /// Measured from creation time, not last write. If the file is gone, GetCreationTimeUtc
        /// reports the year 1601, so the lifetime is huge and the job counts as too old.
        /// </summary>
        private TimeSpan GetJobFileLifetime(string jobFilePath)
        {
            return DateTime.UtcNow - File.GetCreationTimeUtc(jobFilePath);
        }

        private bool IsJobFileDiscarded(string jobFilePath)
        {
            EnsureInitialized();

            return File.Exists(GetDiscardedJobFilePath(jobFilePath));
        }

        /// <summary>
        /// Only started markers are examined. A job is purged when it is flagged discarded or when
        /// its marker is older than maximumLifeTime: with the 60-minute limit, a marker created 61
        /// minutes ago goes and one created 59 minutes ago stays. A failure on one job is logged
        /// and the loop moves on, while cancellation ends the loop.
        /// </summary>
        private void CleanupObsoleteJobs(TimeSpan maximumLifeTime, CancellationToken cancellationToken)
        {
            EnsureInitialized();

            _logger.Trace($"Cleaning up obsolete jobs...");

            var jobFilePaths = Directory.GetFiles(_jobsFolderPath, StartedJobFileMask, SearchOption.TopDirectoryOnly);
            if (jobFilePaths.Length == 0)
            {
                _logger.Trace($"Cleanup obsolete jobs completed: No job files found.");
                return;
            }

            _logger.Debug($"Cleanup obsolete jobs: Found {jobFilePaths.Length} jobs.");
            foreach (var jobFilePath in jobFilePaths)
            {
                // This is the marker's file name, used only for logging; it is not in the
                // PrintJob.JobKey format.
                var jobKey = Path.GetFileName(jobFilePath);
                var isDiscarded = IsJobFileDiscarded(jobFilePath);
                var lifetime = GetJobFileLifetime(jobFilePath);

                _logger.Trace($"Found job '{jobKey}'. Discarded: {isDiscarded}, Lifetime: '{lifetime}'.");

                var isTooOld = lifetime > maximumLifeTime;
                if (!isDiscarded && !isTooOld)
                    continue;

                _logger.Warn($"Detected obsolete/discarded job: '{jobKey}' (discarded: {isDiscarded}, lifetime: '{lifetime}'). Associated job files will be deleted.");

                try
                {
                    // Each call also runs a retention pass, so purging n jobs rescans the folder n
                    // times.
                    CleanupJobFiles(jobFilePath, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, $"Failed to delete obsolete/discarded associated job files: '{jobFilePath}'.");
                }
            }

            _logger.Trace("Cleaning up obsolete jobs completed.");
        }

        /// <summary>
        /// jobFilePath may be any of the job's marker paths, because every sibling is derived from
        /// its base name.
        /// </summary>
        private void CleanupJobFiles(string jobFilePath, CancellationToken cancellationToken)
        {
            EnsureInitialized();

            var startedJobFilePath = GetStartedJobFilePath(jobFilePath);
            var completedJobFilePath = GetCompletedJobFilePath(jobFilePath);
            var abortedJobFilePath = GetAbortedJobFilePath(jobFilePath);
            var discardedJobFilePath = GetDiscardedJobFilePath(jobFilePath);

            // The info has to be read before the markers are deleted, because the XPS names are
            // known only from them. The first readable marker wins, tried in started, completed,
            // aborted order, and if none can be read only the markers are removed.
            var printJobInfo =
                TryDeserializePrintJobInfo(startedJobFilePath, cancellationToken)
                    ?? TryDeserializePrintJobInfo(completedJobFilePath, cancellationToken)
                    ?? TryDeserializePrintJobInfo(abortedJobFilePath, cancellationToken);

            _logger.Trace($"Cleaning up files for job: '{jobFilePath}'.");

            var deletedFilePaths = new List<string>();
            if (TryDeleteFile(startedJobFilePath)) deletedFilePaths.Add(startedJobFilePath);
            if (TryDeleteFile(completedJobFilePath)) deletedFilePaths.Add(completedJobFilePath);
            if (TryDeleteFile(abortedJobFilePath)) deletedFilePaths.Add(abortedJobFilePath);
            if (TryDeleteFile(discardedJobFilePath)) deletedFilePaths.Add(discardedJobFilePath);

            if (printJobInfo is not null)
            {
                // The original XPS stays in place; once no marker names it,
                // GetRetainedXpsCandidates treats it as retained, and the age and count limits
                // decide when it goes.
                var xpsFilePath = Path.Combine(_jobsFolderPath, printJobInfo.XpsName);
                if (File.Exists(xpsFilePath))
                {
                    _logger.Debug($"Preserving original XPS file for retention: '{xpsFilePath}'.");
                }

                // For an XpsName of "doc.xps" the temporary file is "doc.temp.xps" in the same
                // folder.
                var temporaryXpsFileName = GetTemporaryXpsFileName(printJobInfo.XpsName);
                var temporaryXpsFilePath = Path.Combine(_jobsFolderPath, temporaryXpsFileName);
                if (TryDeleteFile(temporaryXpsFilePath)) deletedFilePaths.Add(temporaryXpsFilePath);
            }

            _logger.Debug($"Deleted job files: {string.Join(", ", deletedFilePaths.Select(filePath => $"'{filePath}'"))}");

            // Runs after the markers are gone, so this job's own XPS is now a retention candidate.
            CleanupRetainedXpsFiles(cancellationToken);
        }

        /// <summary>
        /// Returns true only when the file existed and was deleted. A missing file gives false, an
        /// IOException is logged and gives false, and other exceptions such as
        /// UnauthorizedAccessException propagate.
        /// </summary>
        private bool TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    return true;
                }
            }
            catch (IOException ex)
            {
                _logger.Warn(ex, $"Failed to delete file: '{filePath}'.");
            }

            return false;
        }

        /// <summary>
        /// Turns every failure, a missing file and cancellation included, into null, so callers can
        /// chain alternatives with ??.
        /// </summary>
        private PrintJobInfo? TryDeserializePrintJobInfo(string jsonFilePath, CancellationToken cancellationToken)
        {
            try
            {
                return DeserializePrintJobInfo(jsonFilePath, cancellationToken);
            }
            catch (FileNotFoundException)
            {
                _logger.Debug($"Print job info is gone: '{jsonFilePath}'.");
                return null;
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Reading print job info was cancelled: '{jsonFilePath}'.");
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed deserialize print job info from '{jsonFilePath}'.");
                return null;
            }
        }

        /// <summary>
        /// Sorts the candidates oldest first by last write time and walks them, deleting a file
        /// when it is older than five days or when more than ten files remain from it onward. With
        /// 13 candidates, indexes 0, 1 and 2 see 13, 12 and 11 remaining and are deleted by
        /// capacity, while index 3 sees 10 and goes only if too old. Cancellation stops the walk
        /// between files.
        /// </summary>
        private void CleanupRetainedXpsFiles(CancellationToken cancellationToken)
        {
            EnsureInitialized();

            var retainedXpsFiles = GetRetainedXpsCandidates(cancellationToken)
                .OrderBy(fileInfo => fileInfo.LastWriteTimeUtc)
                .ToList();
            if (retainedXpsFiles.Count == 0)
            {
                return;
            }

            var now = DateTime.UtcNow;
            for (var index = 0; index < retainedXpsFiles.Count; index++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var fileInfo = retainedXpsFiles[index];
                var isTooOld = now - fileInfo.LastWriteTimeUtc > RetainedXpsMaximumLifeTime;
                var remainingFileCount = retainedXpsFiles.Count - index;
                var hasTooManyFiles = remainingFileCount > RetainedXpsMaxFiles;

                if (!isTooOld && !hasTooManyFiles)
                {
                    continue;
                }

                if (!TryDeleteFile(fileInfo.FullName))
                {
                    continue;
                }

                // When both limits apply, the logged reason is age.
                var reason = isTooOld ? "age" : "capacity";
                _logger.Debug($"Deleted retained XPS file by {reason} policy: '{fileInfo.FullName}'.");
            }
        }

        /// <summary>
        /// Candidates are the top-level .xps files, minus the .temp.xps copies and minus any name
        /// referenced by a started, completed or aborted marker. Names are compared ignoring case.
        /// </summary>
        private IReadOnlyCollection<FileInfo> GetRetainedXpsCandidates(CancellationToken cancellationToken)
        {
            EnsureInitialized();

            var retainedXpsFiles = new List<FileInfo>();
            var activeJobXpsNames = GetActiveJobXpsNames(cancellationToken);
            var allXpsFilePaths = Directory.GetFiles(_jobsFolderPath, XpsFileMask, SearchOption.TopDirectoryOnly)
                .Where(path => !path.EndsWith(TempXpsFileExtension, StringComparison.OrdinalIgnoreCase));

            var retainedXpsCandidates = allXpsFilePaths
                .Where(path => !activeJobXpsNames.Contains(Path.GetFileName(path)))
                .Select(path => new FileInfo(path));
            retainedXpsFiles.AddRange(retainedXpsCandidates);

            return retainedXpsFiles;
        }

        /// <summary>
        /// Collects XpsName from every readable marker of the three kinds, and unreadable markers
        /// add nothing. On cancellation it returns the names gathered so far.
        /// </summary>
        private HashSet<string> GetActiveJobXpsNames(CancellationToken cancellationToken)
        {
            EnsureInitialized();

            var activeJobXpsNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var jobFileMasks = new[]
            {
                StartedJobFileMask,
                CompletedJobFileMask,
                AbortedJobFileMask
            };

            foreach (var jobFileMask in jobFileMasks)
            {
                var jobFilePaths = Directory.GetFiles(_jobsFolderPath, jobFileMask, SearchOption.TopDirectoryOnly);
                foreach (var jobFilePath in jobFilePaths)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return activeJobXpsNames;
                    }

                    var printJobInfo = TryDeserializePrintJobInfo(jobFilePath, cancellationToken);
                    // Blank names are skipped, and the null-conditional covers markers that failed
                    // to read.
                    if (!string.IsNullOrWhiteSpace(printJobInfo?.XpsName))
                    {
                        activeJobXpsNames.Add(printJobInfo.XpsName);
                    }
                }
            }

            return activeJobXpsNames;
        }

        private string GetTemporaryXpsFileName(string xpsFileName)
        {
            return Path.ChangeExtension(xpsFileName, TempXpsFileExtension);
        }

        /// <summary>
        /// These four builders put the sibling in the jobs folder, whatever folder the given path
        /// is in: "42_doc.completed.json" gives "42_doc.started.json" inside the jobs folder.
        /// </summary>
        private string GetStartedJobFilePath(string jobFilePath)
        {
            EnsureInitialized();

            var jobFileName = GetJobFileBaseName(jobFilePath);
            var startedJobFileName = $"{jobFileName}{StartedJobFileExtension}";
            return Path.Combine(_jobsFolderPath, startedJobFileName);
        }

        private string GetCompletedJobFilePath(string jobFilePath)
        {
            EnsureInitialized();

            var jobFileName = GetJobFileBaseName(jobFilePath);
            var completedJobFileName = $"{jobFileName}{CompletedJobFileExtension}";
            return Path.Combine(_jobsFolderPath, completedJobFileName);
        }

        private string GetAbortedJobFilePath(string jobFilePath)
        {
            EnsureInitialized();

            var jobFileName = GetJobFileBaseName(jobFilePath);
            var abortedJobFileName = $"{jobFileName}{AbortedJobFileExtension}";
            return Path.Combine(_jobsFolderPath, abortedJobFileName);
        }

        private string GetDiscardedJobFilePath(string jobFilePath)
        {
            EnsureInitialized();

            var jobFileName = GetJobFileBaseName(jobFilePath);
            var discardedJobFileName = $"{jobFileName}{DiscardedJobFileExtension}";
            return Path.Combine(_jobsFolderPath, discardedJobFileName);
        }

        /// <summary>
        /// Strips the first known suffix the name ends with, checked in started, completed,
        /// aborted, discarded order, so "42_doc.aborted.json" gives "42_doc". Any other name throws
        /// InvalidOperationException, which reaches callers such as HasJobFiles and DeleteJob.
        /// </summary>
        private string GetJobFileBaseName(string jobFilePath)
        {
            var fileName = Path.GetFileName(jobFilePath);

            var startedJobExtension = StartedJobFileExtension;
            if (fileName.EndsWith(startedJobExtension))
            {
                return fileName.Substring(0, fileName.Length - startedJobExtension.Length);
            }

            var completedJobExtension = CompletedJobFileExtension;
            if (fileName.EndsWith(completedJobExtension))
            {
                return fileName.Substring(0, fileName.Length - completedJobExtension.Length);
            }

            var abortedJobExtension = AbortedJobFileExtension;
            if (fileName.EndsWith(abortedJobExtension))
            {
                return fileName.Substring(0, fileName.Length - abortedJobExtension.Length);
            }

            var discardedJobExtension = DiscardedJobFileExtension;
            if (fileName.EndsWith(discardedJobExtension))
            {
                return fileName.Substring(0, fileName.Length - discardedJobExtension.Length);
            }

            throw new InvalidOperationException($"Unexpected job file name format '{fileName}'.");
        }

        /// <summary>
        /// The default policy is five attempts with 500 ms between them, which means at most four
        /// pauses, or two seconds of extra waiting.
        /// </summary>
        private PrintJobInfo DeserializePrintJobInfo(string jsonFilePath, CancellationToken cancellationToken)
        {
            return DeserializePrintJobInfo(jsonFilePath, TimeSpan.FromMilliseconds(500), 5, cancellationToken);
        }

        /// <summary>
        /// Only IOException is retried. FileNotFoundException is also an IOException, so its catch
        /// comes first and rethrows it at once. JSON errors, including a missing required
        /// DocumentName or XpsName, and a null result are rethrown without retry. Cancellation is
        /// checked before each attempt.
        /// </summary>
        private PrintJobInfo DeserializePrintJobInfo(string jsonFilePath, TimeSpan retryDelay, int maxRetries, CancellationToken cancellationToken)
        {
            PrintJobInfo? printJobInfo;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    _logger.Debug($"Attempt {attempt}/{maxRetries} to read job info from: '{jsonFilePath}'.");
                    var json = File.ReadAllText(jsonFilePath);

                    printJobInfo = JsonConvert.DeserializeObject<PrintJobInfo>(json);
                    if (printJobInfo is null)
                        throw new Exception($"Failed to read job info from: '{jsonFilePath}'.");

                    _logger.Debug($"Deserialized job info - JobId: {printJobInfo.JobId}, DocumentName: '{printJobInfo.DocumentName}', XpsName: '{printJobInfo.XpsName}'.");

                    return printJobInfo;
                }
                catch (FileNotFoundException)
                {
                    throw;
                }
                catch (IOException ex)
                {
                    _logger.Warn($"Retry {attempt}/{maxRetries} - File may still be locked: {jsonFilePath}, Error: {ex.Message}.");
                    // The last failed attempt rethrows instead of sleeping.
                    if (attempt == maxRetries)
                    {
                        _logger.Error(ex, $"Failed to read job info after {maxRetries} retries: {jsonFilePath}.");
                        throw;
                    }

                    Thread.Sleep(retryDelay);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Unexpected error processing completed print job: {jsonFilePath}");
                    throw;
                }
            }

            // Reached only when maxRetries is below one, because otherwise every attempt returns
            // or throws.
            throw new Exception($"Failed to read print job info from '{jsonFilePath}' for {maxRetries} attempts.");
        }

        /// <summary>
        /// MemberNotNull lets nullable analysis treat _jobsFolderPath as set once this returns;
        /// both null and empty count as not initialized.
        /// </summary>
        [MemberNotNull(nameof(_jobsFolderPath))]
        private void EnsureInitialized()
        {
            if (string.IsNullOrEmpty(_jobsFolderPath))
            {
                throw new InvalidOperationException("Not initialized yet.");
            }
        }
        #endregion
    }
}
