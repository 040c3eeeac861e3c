using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Feedback.EventLogs
{
    /// <summary>
    /// Collects recent events from several Windows event log channels and returns them as a compressed ZIP archive.
    /// </summary>
    public class EventLogsCollector : IEventLogsCollector
    {
        private const string ApplicationChannel = "Application";
        // Name of the entry inside the ZIP reserved for events sourced from LanneTec processes.
        private const string LanneTecFilteredFileName = "Application-LanneTec.log";

        // All channels included in the diagnostics package for feedback reports.
        private static readonly string[] DefaultChannels =
        {
            ApplicationChannel,
            "System",
            "Microsoft-Windows-PrintService/Operational",
            "Microsoft-Windows-PrintService/Admin",
        };

        private readonly IEventLogsProvider _eventLogsProvider;
        private readonly TimeSpan _defaultLookBack;
        private readonly int _defaultMaxEvents;

        // Logger used to record failed channel exports.
        private readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogsCollector"/> class.
        /// </summary>
        /// <param name="eventLogsProvider">The provider used to query event log channels.</param>
        /// <param name="config">Default time window and per-channel event cap applied when no explicit arguments are supplied at call time.</param>
        public EventLogsCollector(IEventLogsProvider eventLogsProvider, EventLogsCollectorConfig config) : this(eventLogsProvider, config.LookBack, config.MaxEvents)
        { }

        /// <summary>
        /// Creates a new collector with an injected provider and explicit default collection parameters.
        /// </summary>
        /// <param name="eventLogsProvider">The provider used to query event log channels.</param>
        /// <param name="defaultLookBack">Default time window of events to collect.</param>
        /// <param name="defaultMaxEvents">Default maximum number of events collected per channel.</param>
        public EventLogsCollector(IEventLogsProvider eventLogsProvider, TimeSpan defaultLookBack, int defaultMaxEvents)
        {
            _eventLogsProvider = eventLogsProvider;
            _defaultLookBack = defaultLookBack;
            _defaultMaxEvents = defaultMaxEvents;
        }

        /// <summary>
        /// Queries Application, System, Microsoft-Windows-PrintService/Operational and Microsoft-Windows-PrintService/Admin event log channels as text exports (the Application export is additionally filtered
        /// to LanneTec-related entries into a dedicated file),
        /// writes each result into a ZIP archive and returns the archive as bytes.
        /// Returns <see langword="null" /> on non-Windows platforms.
        /// </summary>
        /// <param name="timeout">
        /// Maximum wall-clock time to wait for event log retrieval and archive creation.
        /// Pass <see cref="TimeSpan.Zero" /> to disable the timeout constraint.
        /// </param>
        /// <param name="cancellationToken">Token to cancel the operation through the caller's own mechanism.</param>
        /// <returns>
        /// Compressed bytes of the ZIP archive, or <see langword="null" /> when the platform is unsupported.
        /// </returns>
        public async Task<byte[]?> GetZippedEventLogs(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // Checked before any provider call, so non-Windows callers get null and no channel is
            // queried.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return null;

            // Linking lets either the caller's token or the timeout stop both collection and
            // zipping. A zero or negative timeout skips CancelAfter, so only the caller's token
            // applies.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (timeout > TimeSpan.Zero)
                linkedCts.CancelAfter(timeout);

            var eventLogEntries = await CollectEventLogs(linkedCts.Token).ConfigureAwait(false);
            return await CreateZipArchive(eventLogEntries, linkedCts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a view of the Application event log export that keeps only lines mentioning LanneTec.
        /// </summary>
        internal static EventLogExportResult DeriveLanneTecRelatedView(EventLogExportResult applicationResult)
        {
            // A failed or empty Application export is copied under the LanneTec file name with its
            // success flag and content unchanged, so the error note appears in both entries.
            if (!applicationResult.Success || string.IsNullOrEmpty(applicationResult.Content))
            {
                return new EventLogExportResult
                {
                    Channel = applicationResult.Channel,
                    FileName = LanneTecFilteredFileName,
                    Content = applicationResult.Content,
                    Success = applicationResult.Success
                };
            }

            // Lines split on '\n' with empty lines dropped; a trailing '\r' stays on each kept
            // line. Filtering is per line, so other lines of a matching event are lost.
            var kept = applicationResult.Content
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Where(IsLanneTecRelated)
                .ToArray();
            // No matches yields an empty entry; otherwise a trailing newline is added, e.g. "x
            // LanneTec\ny\nLanneTec z" gives "x LanneTec\nLanneTec z\n".
            var lanneTecPartContent = kept.Length == 0 ? string.Empty : string.Join('\n', kept) + "\n";

            return new EventLogExportResult
            {
                Channel = applicationResult.Channel,
                FileName = LanneTecFilteredFileName,
                Content = lanneTecPartContent,
                Success = true
            };
        }

        private static bool IsLanneTecRelated(string line)
        {
            // Ordinal, case-insensitive: "lannetec" and "LANNETEC" also match.
            return line.Contains("LanneTec", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task AddEntryToArchive(ZipArchive archive, EventLogExportResult logFile, CancellationToken cancellationToken)
        {
            var entry = archive.CreateEntry(logFile.FileName, CompressionLevel.Optimal);
            var entryStream = entry.Open();
            await using (entryStream.ConfigureAwait(false))
            {
                // Encoding.UTF8.GetBytes emits no byte order mark.
                var contentBytes = Encoding.UTF8.GetBytes(logFile.Content);
                await entryStream.WriteAsync(contentBytes.AsMemory(), cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<IEnumerable<EventLogExportResult>> CollectEventLogs(CancellationToken cancellationToken)
        {
            // All channels are queried concurrently with the same window and per-channel cap.
            // Task.WhenAll faults if any provider task throws, so only failures reported through
            // Success reach the archive.
            var tasks = DefaultChannels
                .Select(channel => _eventLogsProvider.ExportChannelAsText(
                    channel,
                    _defaultLookBack,
                    cancellationToken,
                    maxEvents: _defaultMaxEvents));

            var fetched = await Task.WhenAll(tasks).ConfigureAwait(false);

            // Exact, case-sensitive match on the channel name. The derived view is appended last,
            // so it follows the channel files in the archive.
            var applicationResult = fetched.FirstOrDefault(r => r.Channel == ApplicationChannel);
            var allResults =
                applicationResult is not null
                    ? fetched.Append(DeriveLanneTecRelatedView(applicationResult)).ToArray()
                    : fetched;

            // Failures are only logged here; the results stay in the list so their error notes are
            // archived.
            foreach (var result in allResults)
            {
                if (!result.Success)
                    _logger.Debug($"EventLogsCollector: included error note for channel '{result.Channel}'.");
            }

            return allResults;
        }

        private async Task<byte[]?> CreateZipArchive(IEnumerable<EventLogExportResult> entries, CancellationToken cancellationToken)
        {
            using var memoryStream = new MemoryStream();
            // leaveOpen keeps the stream usable after the archive is disposed. Disposal writes the
            // ZIP directory, so ToArray must run after this block.
            using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var logEntry in entries)
                {
                    // Checked between entries; a cancelled run throws and no partial archive is
                    // returned.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!logEntry.Success)
                        _logger.Warn($"EventLogsCollector: export failed for '{logEntry.Channel}', adding error note to archive.");

                    await AddEntryToArchive(archive, logEntry, cancellationToken).ConfigureAwait(false);
                }
            }

            memoryStream.Position = 0;
            return memoryStream.ToArray();
        }
    }
}
