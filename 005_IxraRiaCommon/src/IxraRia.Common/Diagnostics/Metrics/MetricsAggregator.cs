/*
 * Groups operation samples by operation name, result and cache outcome, and keeps running totals,
 * maxima and ReservoirSample-backed percentiles for each group. Add finds or creates the group's
 * OperationAggregate and folds the sample into it. CreateSummary turns every group into an
 * OperationSummary in a fixed sorted order. Both take the same lock, so a group is never read
 * while it is being updated. Making a summary does not reset anything, so totals keep growing
 * across summaries.
 */
namespace IxraRia.Common.Diagnostics.Metrics;

public sealed class MetricsAggregator
{
    /// <summary>
    /// Capacity given to each ReservoirSample, both the one for durations and the one for
    /// end-to-end times.
    /// </summary>
    private const int ReservoirCapacity = 8192;
    private const double BytesPerMebibyte = 1_048_576d;

    private readonly object _lock = new();
    /// <summary>
    /// Holds one entry per distinct key and never removes entries, so it grows with the number of
    /// distinct operation, result and cache combinations seen.
    /// </summary>
    private readonly Dictionary<AggregateKey, OperationAggregate> _aggregates = [];

    public void Add(OperationSample sample)
    {
        // AggregateKey is a record struct, so samples with equal operation, result and CacheHit
        // share one aggregate; a null CacheHit forms its own group.
        var key = new AggregateKey(sample.Operation, sample.Result, sample.CacheHit);

        lock (_lock)
        {
            if (!_aggregates.TryGetValue(key, out var aggregate))
            {
                aggregate = new OperationAggregate();
                _aggregates[key] = aggregate;
            }

            aggregate.Add(sample);
        }
    }

    public MetricsSummary CreateSummary(DateTime generatedAtUtc, long droppedSampleCount)
    {
        lock (_lock)
        {
            // Sorts ordinally by operation, then by result, then by cache flag, where the default
            // nullable ordering puts null before false before true; this keeps the output order
            // stable between summaries.
            var operations = _aggregates
                .OrderBy(pair => pair.Key.Operation, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.Result, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.CacheHit)
                .Select(pair => pair.Value.ToSummary(pair.Key))
                .ToList();

            return new MetricsSummary
            {
                GeneratedAtUtc = generatedAtUtc,
                DroppedSampleCount = droppedSampleCount,
                Operations = operations
            };
        }
    }

    private readonly record struct AggregateKey(string Operation, string Result, bool? CacheHit);

    /// <summary>
    /// Running statistics for one key. It is only touched under the outer lock, so it has no
    /// locking of its own.
    /// </summary>
    private sealed class OperationAggregate
    {
        private readonly ReservoirSample _durationsMs = new(ReservoirCapacity);

        private long _count;
        private double _durationMsTotal;
        /// <summary>
        /// Starts at MaxValue so the first sample always replaces it; an aggregate exists only
        /// after its first Add, so the sentinel never reaches a summary.
        /// </summary>
        private double _durationMsMin = double.MaxValue;
        private double _durationMsMax;
        private long _backendRequestsTotal;
        private double _backendWaitMsTotal;
        private double _backendWaitMsMax;
        private double _lockWaitMsTotal;
        private double _lockWaitMsMax;
        private long _bytesTotal;
        private long _itemsTotal;
        /// <summary>
        /// Counts only samples that carried a queue wait, so queue means divide by this rather than
        /// by _count.
        /// </summary>
        private long _queueWaitSampleCount;
        private double _queueWaitMsTotal;
        private double _queueWaitMsMax;
        /// <summary>
        /// The earliest start and the latest end seen form the time window used for throughput.
        /// </summary>
        private DateTime _firstStartedAtUtc = DateTime.MaxValue;
        private DateTime _lastEndedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Created on the first sample that has a queue wait. It stays null while no sample has
        /// one, and then every end-to-end field of the summary is null.
        /// </summary>
        private ReservoirSample? _endToEndMs;

        public void Add(OperationSample sample)
        {
            var durationMs = sample.Duration.TotalMilliseconds;

            _firstStartedAtUtc = sample.StartedAtUtc < _firstStartedAtUtc ? sample.StartedAtUtc : _firstStartedAtUtc;
            // The end is derived as start plus duration, so a sample that starts at t and lasts
            // 250 ms stretches the window to t + 0.25 s.
            var endedAtUtc = sample.StartedAtUtc + sample.Duration;
            _lastEndedAtUtc = endedAtUtc > _lastEndedAtUtc ? endedAtUtc : _lastEndedAtUtc;

            _count++;
            _durationMsTotal += durationMs;
            _durationMsMin = Math.Min(_durationMsMin, durationMs);
            _durationMsMax = Math.Max(_durationMsMax, durationMs);
            _durationsMs.Add(durationMs);

            _backendRequestsTotal += sample.BackendRequestCount;
            _backendWaitMsTotal += sample.BackendWaitTime.TotalMilliseconds;
            _backendWaitMsMax = Math.Max(_backendWaitMsMax, sample.BackendWaitTime.TotalMilliseconds);

            _lockWaitMsTotal += sample.LockWaitTime.TotalMilliseconds;
            _lockWaitMsMax = Math.Max(_lockWaitMsMax, sample.LockWaitTime.TotalMilliseconds);

            _bytesTotal += sample.Bytes;
            _itemsTotal += sample.ItemCount;

            if (sample.QueueWaitTime is { } queueWaitTime)
            {
                var queueWaitMs = queueWaitTime.TotalMilliseconds;
                _queueWaitSampleCount++;
                _queueWaitMsTotal += queueWaitMs;
                _queueWaitMsMax = Math.Max(_queueWaitMsMax, queueWaitMs);
                _endToEndMs ??= new ReservoirSample(ReservoirCapacity);
                // End-to-end time is queue wait plus run time: for example, 40 ms queued and 60 ms
                // running gives 100 ms.
                _endToEndMs.Add(queueWaitMs + durationMs);
            }
        }

        public OperationSummary ToSummary(AggregateKey key)
        {
            // NearestRankPercentile is given an ascending array, so the values from CopyValues are
            // sorted first.
            var sortedDurations = _durationsMs.CopyValues();
            Array.Sort(sortedDurations);

            double[]? sortedEndToEndDurations = null;
            if (_endToEndMs is not null)
            {
                sortedEndToEndDurations = _endToEndMs.CopyValues();
                Array.Sort(sortedEndToEndDurations);
            }

            // Means divide by _count, which is at least 1 because an aggregate is only created by
            // its first Add. Queue-wait fields stay null when no sample had a queue wait, instead
            // of reporting zero.
            return new OperationSummary
            {
                Operation = key.Operation,
                Result = key.Result,
                CacheHit = key.CacheHit,
                Count = _count,
                DurationMsP50 = ReservoirSample.NearestRankPercentile(sortedDurations, 50),
                DurationMsP95 = ReservoirSample.NearestRankPercentile(sortedDurations, 95),
                DurationMsP99 = ReservoirSample.NearestRankPercentile(sortedDurations, 99),
                DurationMsMean = _durationMsTotal / _count,
                DurationMsMin = _durationMsMin,
                DurationMsMax = _durationMsMax,
                BackendRequestsTotal = _backendRequestsTotal,
                BackendRequestsMean = _backendRequestsTotal / (double)_count,
                BackendWaitMsTotal = _backendWaitMsTotal,
                BackendWaitMsMax = _backendWaitMsMax,
                LockWaitMsTotal = _lockWaitMsTotal,
                LockWaitMsMax = _lockWaitMsMax,
                BytesTotal = _bytesTotal,
                ItemsTotal = _itemsTotal,
                ThroughputMiBPerSec = CalculateThroughputMiBPerSec(),
                QueueWaitMsTotal = _queueWaitSampleCount > 0 ? _queueWaitMsTotal : null,
                QueueWaitMsMean = _queueWaitSampleCount > 0 ? _queueWaitMsTotal / _queueWaitSampleCount : null,
                QueueWaitMsMax = _queueWaitSampleCount > 0 ? _queueWaitMsMax : null,
                EndToEndMsP50 = sortedEndToEndDurations is null
                    ? null
                    : ReservoirSample.NearestRankPercentile(sortedEndToEndDurations, 50),
                EndToEndMsP95 = sortedEndToEndDurations is null
                    ? null
                    : ReservoirSample.NearestRankPercentile(sortedEndToEndDurations, 95),
                EndToEndMsP99 = sortedEndToEndDurations is null
                    ? null
                    : ReservoirSample.NearestRankPercentile(sortedEndToEndDurations, 99)
            };
        }

        private double? CalculateThroughputMiBPerSec()
        {
            // With no bytes recorded, throughput is null rather than 0.
            if (_bytesTotal == 0)
                return null;

            var elapsedSeconds = (_lastEndedAtUtc - _firstStartedAtUtc).TotalSeconds;
            // A window of zero or less gives null, which avoids dividing by zero. Otherwise, for
            // example, 10,485,760 bytes over a 2 s window gives 10 MiB / 2 s = 5 MiB/s.
            return elapsedSeconds <= 0
                ? null
                : _bytesTotal / BytesPerMebibyte / elapsedSeconds;
        }
    }
}
