/*
 * Measures one scoped operation: the constructor starts a stopwatch and records the process
 * working set, and Dispose compares elapsed time and working-set growth with the thresholds,
 * logging a warning for each one exceeded. Use it in a using block; apart from the start trace
 * nothing is logged until Dispose runs, and then only when a threshold is passed.
 */
using System;
using System.Diagnostics;
using IxraRia.XpsToPdf.External.Win.Logging;

namespace IxraRia.XpsToPdf.External.Win.Utils
{
    internal sealed class PerformanceWatcher: IDisposable
    {
        private static readonly TimeSpan DefaultExecutionThreshold = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Compared with the growth in MiB that Dispose computes, not with bytes.
        /// </summary>
        private static readonly long DefaultWorkingSetThreshold = 100;

        private readonly string _name;
        private readonly TimeSpan _executionThreshold;
        private readonly long _workingSetDiffThreshold;

        private readonly Stopwatch _stopwatch;

        private readonly long _initialWorkingSet;

        private readonly ILogger _logger = LogManager.GetLogger();

        public PerformanceWatcher(string name, TimeSpan executionThreshold, long workingSetDiffThreshold)
        {
            _name = name;
            _executionThreshold = executionThreshold;
            _workingSetDiffThreshold = workingSetDiffThreshold;

            _stopwatch = Stopwatch.StartNew();
            _initialWorkingSet = Environment.WorkingSet;

            _logger.Trace($"Measurement '{name}' started.");
        }

        public static PerformanceWatcher Measure(string name)
        {
            return Measure(name, DefaultExecutionThreshold, DefaultWorkingSetThreshold);
        }

        public static PerformanceWatcher Measure(string name, TimeSpan executionThreshold, long workingSetDiffInMiBThreshold)
        {
            return new PerformanceWatcher(name, executionThreshold, workingSetDiffInMiBThreshold);
        }

        public void Dispose()
        {
            _stopwatch.Stop();

            var elapsed = _stopwatch.Elapsed;
            // Bytes become MiB by integer division, truncating toward zero, and a shrinking
            // working set gives zero or a negative value. Example: growth from 200 MiB to 350 MiB
            // gives 150, which is above the default 100.
            var elapsedWorkingSet = (Environment.WorkingSet - _initialWorkingSet) / 1024 / 1024;
            if (elapsed > _executionThreshold)
            {
                _logger.Warn($"Measurement '{_name}' execution threshold triggered. Elapsed: {_stopwatch.Elapsed}.");
            }

            if (elapsedWorkingSet > _workingSetDiffThreshold)
            {
                _logger.Warn($"Measurement '{_name}' working set threshold triggered. Working set diff: {elapsedWorkingSet} MiB.");
            }
        }
    }
}
