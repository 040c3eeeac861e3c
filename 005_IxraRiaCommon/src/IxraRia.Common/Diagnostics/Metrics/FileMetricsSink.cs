/*
 * Buffers operation samples in a bounded concurrent queue, then periodically appends them as JSON
 * lines to a per-process samples file and folds each written batch into an aggregator whose
 * summary is rewritten as one JSON file. Record is the lock-free hot path; Flush drains the queue
 * under _flushLock and is called by the timer, by Dispose or by any caller. _pendingCount tracks
 * the queue length for the cap. _droppedSampleCount gathers samples that were rejected, lost on a
 * write failure or left at shutdown, and the summary reports it. When Enabled is false there is no
 * timer, so samples leave the queue only through an explicit Flush or Dispose.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using IxraRia.Common.Logging;

namespace IxraRia.Common.Diagnostics.Metrics
{
    public sealed class FileMetricsSink : IMetricsSink, IDisposable
    {
        /// <summary>
        /// Hard cap on the sample backlog. Past this, the hot path drops instead of growing memory
        /// without bound.
        /// </summary>
        private const int MaxPendingSamples = 200_000;

        /// <summary>
        /// Used only for the summary file; sample lines use default settings and rely on the short
        /// keys declared on SampleLine.
        /// </summary>
        private static readonly JsonSerializerSettings SummarySerializerSettings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly PerformanceMetricsOptions _options;
        private readonly string _samplesFilePath;
        private readonly string _summaryFilePath;
        private readonly Timer? _flushTimer;
        /// <summary>
        /// Only Record adds to this queue; Flush and CountShutdownStragglers empty it.
        /// </summary>
        private readonly ConcurrentQueue<OperationSample> _pendingSamples = new();
        /// <summary>
        /// Touched only while _flushLock is held, by Flush and TryWriteSummary.
        /// </summary>
        private readonly MetricsAggregator _aggregator = new();
        private readonly object _flushLock = new();
        private readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// Kept in step with the queue through Interlocked, so Record can enforce MaxPendingSamples
        /// without counting the queue.
        /// </summary>
        private int _pendingCount;
        /// <summary>
        /// Read with Interlocked.Read when the summary is built.
        /// </summary>
        private long _droppedSampleCount;

        // Once disposed, the sink stops accepting samples and counts them as dropped.
        private volatile bool _disposed;

        public FileMetricsSink(PerformanceMetricsOptions options)
        {
            _options = options;

            // A UTC timestamp to the second plus the process id, so concurrent processes get
            // separate files; two sinks in one process created in the same second would share the
            // same paths.
            var id = $"{DateTime.UtcNow:yyyyMMdd'T'HHmmss}_{Environment.ProcessId}";

            _samplesFilePath = Path.Combine(options.OutputDirectory, $"perf-samples_{id}.jsonl");
            _summaryFilePath = Path.Combine(options.OutputDirectory, $"perf-summary_{id}.json");

            if (options.Enabled)
            {
                // Due time and period are both FlushInterval, so the first flush comes one
                // interval after construction.
                _flushTimer = new Timer(_ => OnFlushTimer(), null, options.FlushInterval, options.FlushInterval);
            }
        }

        public void Record(OperationSample sample)
        {
            if (_disposed)
            {
                Interlocked.Increment(ref _droppedSampleCount);

                return;
            }

            // Reserves a slot before enqueuing; at 200,000 pending, the increment yields 200,001,
            // which is rolled back and counted as dropped.
            if (Interlocked.Increment(ref _pendingCount) > MaxPendingSamples)
            {
                Interlocked.Decrement(ref _pendingCount);
                Interlocked.Increment(ref _droppedSampleCount);

                return;
            }

            _pendingSamples.Enqueue(sample);
        }

        /// <summary>
        /// Drains the pending samples to disk. Holds the lock for the whole drain, so the sample file and
        /// the summary are always written in step and concurrent flushes (timer, shutdown, or an explicit
        /// caller) cannot reorder each other.
        /// </summary>
        public void Flush()
        {
            lock (_flushLock)
            {
                var samples = new List<OperationSample>();
                var lines = new List<string>();

                while (_pendingSamples.TryDequeue(out var sample))
                {
                    // Frees a slot for Record as each sample leaves the queue.
                    Interlocked.Decrement(ref _pendingCount);
                    samples.Add(sample);
                    lines.Add(SerializeSample(sample));
                }

                // Nothing recorded since the last flush: skip the disk round trip and leave the summary's
                // refresh timestamp untouched.
                if (samples.Count == 0)
                {
                    return;
                }

                try
                {
                    Directory.CreateDirectory(_options.OutputDirectory);
                    // Appends, so each flush adds to the same file for the life of the sink.
                    File.AppendAllLines(_samplesFilePath, lines);
                }
                catch (Exception ex)
                {
                    // The whole batch is lost and is not aggregated, so the summary describes only
                    // samples that reached the file.
                    Interlocked.Add(ref _droppedSampleCount, samples.Count);

                    _logger.Warn("Failed to write performance metrics: " + ex.Message, _samplesFilePath);

                    return;
                }

                // Aggregation happens only after a successful append, keeping the summary
                // consistent with the samples file.
                foreach (var sample in samples)
                {
                    _aggregator.Add(sample);
                }

                // Errors are logged inside and do not escape Flush.
                TryWriteSummary();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before the timer is stopped and the final flush runs, so any Record from here on
            // drops instead of enqueuing.
            _disposed = true;

            _flushTimer?.Dispose();
            Flush();

            // Catches samples enqueued by Record calls that passed the _disposed check before it
            // was set.
            CountShutdownStragglers();
        }

        /// <summary>
        /// Durations are rounded to three decimals, so 12.34567 ms becomes 12.346. A null CacheHit
        /// or QueueWaitTime leaves its key out of the line.
        /// </summary>
        private static string SerializeSample(OperationSample sample) =>
            JsonConvert.SerializeObject(new SampleLine
            {
                Operation = sample.Operation,
                StartedAtUtc = sample.StartedAtUtc,
                DurationMs = Math.Round(sample.Duration.TotalMilliseconds, 3),
                Result = sample.Result,
                Cache = sample.CacheHit switch
                {
                    true => "hit",
                    false => "miss",
                    _ => null
                },
                BackendRequests = sample.BackendRequestCount,
                BackendWaitMs = Math.Round(sample.BackendWaitTime.TotalMilliseconds, 3),
                LockWaitMs = Math.Round(sample.LockWaitTime.TotalMilliseconds, 3),
                Bytes = sample.Bytes,
                Items = sample.ItemCount,
                QueueWaitMs = sample.QueueWaitTime is { } queueWait
                    ? Math.Round(queueWait.TotalMilliseconds, 3)
                    : null
            });

        /// <summary>
        /// Catches everything so that no exception escapes onto the timer's thread-pool thread.
        /// </summary>
        private void OnFlushTimer()
        {
            try
            {
                Flush();
            }
            catch (Exception ex)
            {
                _logger.Warn("Performance metrics flush failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Callers must hold _flushLock, because the aggregator and the temp file are shared; both
        /// callers do.
        /// </summary>
        private void TryWriteSummary()
        {
            try
            {
                // Rebuilt from every sample aggregated so far, not just the latest batch, so each
                // write replaces the previous summary completely.
                var summary = _aggregator.CreateSummary(
                    DateTime.UtcNow,
                    Interlocked.Read(ref _droppedSampleCount));

                var json = JsonConvert.SerializeObject(summary, SummarySerializerSettings);

                Directory.CreateDirectory(_options.OutputDirectory);

                // Write-then-move so a crash mid-write never leaves a truncated summary behind.
                var temp = _summaryFilePath + ".tmp";

                File.WriteAllText(temp, json);
                // The overwrite flag lets each refresh replace the summary from the previous
                // flush.
                File.Move(temp, _summaryFilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                _logger.Warn(
                    "Failed to write performance metrics summary: " + ex.Message, _summaryFilePath);
            }
        }

        /// <summary>
        /// Runs after the final flush. It discards whatever is still queued without writing it, and
        /// counts it as dropped.
        /// </summary>
        private void CountShutdownStragglers()
        {
            var stragglers = 0;

            while (_pendingSamples.TryDequeue(out _))
            {
                Interlocked.Decrement(ref _pendingCount);
                stragglers++;
            }

            if (stragglers == 0)
            {
                return;
            }

            Interlocked.Add(ref _droppedSampleCount, stragglers);

            // Best-effort refresh so the summary reflects the dropped stragglers.
            lock (_flushLock)
            {
                TryWriteSummary();
            }
        }

        /// <summary>Sample file shape: one JSON object per line, short keys to keep lines small.</summary>
        private sealed class SampleLine
        {
            [JsonProperty("op")]
            public required string Operation
            {
                get; init;
            }

            [JsonProperty("ts")]
            public required DateTime StartedAtUtc
            {
                get; init;
            }

            /// <summary>Duration in milliseconds, rounded to microsecond precision.</summary>
            [JsonProperty("ms")]
            public required double DurationMs
            {
                get; init;
            }

            [JsonProperty("result")]
            public required string Result
            {
                get; init;
            }

            /// <summary>
            /// Carries "hit" or "miss" only when the sample reports a cache outcome; otherwise the
            /// key is absent.
            /// </summary>
            [JsonProperty("cache", NullValueHandling = NullValueHandling.Ignore)]
            public string? Cache
            {
                get; init;
            }

            [JsonProperty("backendRequests")]
            public required int BackendRequests
            {
                get; init;
            }

            [JsonProperty("backendWaitMs")]
            public required double BackendWaitMs
            {
                get; init;
            }

            [JsonProperty("lockWaitMs")]
            public required double LockWaitMs
            {
                get; init;
            }

            [JsonProperty("bytes")]
            public required long Bytes
            {
                get; init;
            }

            [JsonProperty("items")]
            public required int Items
            {
                get; init;
            }

            /// <summary>
            /// Absent from the line when the sample has no queue wait.
            /// </summary>
            [JsonProperty("queueWaitMs", NullValueHandling = NullValueHandling.Ignore)]
            public double? QueueWaitMs
            {
                get; init;
            }
        }
    }
}
