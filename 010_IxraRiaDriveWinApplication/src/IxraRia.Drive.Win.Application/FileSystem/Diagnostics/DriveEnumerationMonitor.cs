using System.Collections.Concurrent;
using System.Diagnostics;

using DokanNet;

using IxraRia.Common.Diagnostics;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Common.Scheduling;

namespace IxraRia.Drive.Win.Application.FileSystem.Diagnostics;

/// <summary>
/// Watches drive listings (<see cref = "IDokanOperations.FindFilesWithPattern" />) to expose
/// the <b>drive-enumeration fingerprint</b> of an antivirus or search-indexer scan: how many
/// listings a process performs, the folders and patterns it traverses, and the time it
/// spends there. It only reports the burst and the caller; it never serves, hides, or
/// answers for a file, and nothing is preempted.
/// </summary>
public sealed class DriveEnumerationMonitor : IDriveEnumerationMonitor, IDisposable
{
	/// <summary>
	/// How far back listings by the same process count towards a burst.
	/// </summary>
	public static readonly TimeSpan BurstWindow = TimeSpan.FromMinutes(5);

	/// <summary>
	/// The listing-free time after which an enumeration burst has ended, so that a process
	/// rescanning the drive periodically is reported once per scan rather than per listing.
	/// </summary>
	public static readonly TimeSpan BurstQuietPeriod = TimeSpan.FromMinutes(2);

	/// <summary>
	/// How often the monitor re-evaluates the active processes when no new listing arrives
	/// to drive it.
	/// </summary>
	public static readonly TimeSpan SweepPeriod = TimeSpan.FromSeconds(30);

	/// <summary>
	/// How often the drive-wide <b>listing summary</b> is written, and how much listing history it
	/// accumulates before the drive-wide and per-process listing counts are reported.
	/// </summary>
	public static readonly TimeSpan ListingReportPeriod = TimeSpan.FromMinutes(5);
	/// <summary>
	/// The number of listings by one process within <see cref = "BurstWindow" /> that count as a burst.
	/// </summary>
	public const int BurstThreshold = 100;

	const string SweepJobName = "Drive enumeration monitor";
	const int MaxSampledRootFolders = 10;
	const int MaxSampledSearchPatterns = 5;
	const int MaxReportedProcesses = 10;

	readonly IProcessInfoResolver _processInfoResolver;
	readonly IScheduler _scheduler;
	readonly TimeProvider _timeProvider;
	readonly Dictionary<int, ProcessActivity> _activities = new();
	readonly object _lock = new();
	DateTimeOffset _listingsSince;
	/// <summary>
	/// Swapped for a fresh dictionary each report period. Readers outside the lock go through
	/// Volatile.Read so they see the latest instance.
	/// </summary>
	ConcurrentDictionary<int, ListingTally> _listings = new();
	/// <summary>
	/// 0 or 1. It is set by the first listing of a report period and reset to 0 when the period is
	/// reported.
	/// </summary>
	int _periodHasListing;
	IScheduledJob? _sweepJob;
	bool _disposed;
	readonly ILogger _logger = LogManager.GetLogger();

	public DriveEnumerationMonitor(
		IProcessInfoResolver processInfoResolver,
		IScheduler scheduler,
		TimeProvider timeProvider)
	{
		_processInfoResolver = processInfoResolver;
		_scheduler = scheduler;
		_timeProvider = timeProvider;
		_listingsSince = timeProvider.GetUtcNow();
	}

	public void RecordListing(int processId, string path, string searchPattern, bool isFirstListing)
	{
		// A null search pattern is tallied as "*", the same as in the burst sample.
		Volatile.Read(ref _listings).GetOrAdd(processId, _ => new ListingTally())
			.Add(searchPattern ?? "*", isFirstListing);
		if (isFirstListing) {
			WatchForBurst(processId, path, searchPattern);
		}
		// A re-listing needs no burst judgement; it only starts the sweep when none is running,
		// so that the lock is not taken once per listing.
		else if (Volatile.Read(ref _sweepJob) is null) {
			lock (_lock) {
				EnsureSweeping();
			}
		}
		// The first listing of a report period opens it, so that a quiet drive is not reported
		// every period. Exchange makes the check and the open atomic across worker threads.
		if (Volatile.Read(ref _periodHasListing) == 0
			&& Interlocked.Exchange(ref _periodHasListing, 1) == 0) {
			DokanCaller caller = new DokanCaller(processId, _processInfoResolver.GetProcessName(processId));
			_logger.Info(
				"Drive listing opened a report period",
				path,
				searchPattern,
				isFirstListing,
				caller);
		}
	}

	/// <summary>
	/// Logs the duration and sample of every burst that has gone quiet. Called from the sweep job;
	/// <see cref = "Dispose" /> reports the bursts still running at unmount.
	/// </summary>
	public void ReportEndedBursts()
	{
		DateTimeOffset now = _timeProvider.GetUtcNow();
		lock (_lock) {
			// Removing from a Dictionary inside its own foreach is permitted in modern .NET.
			// Another collection type may throw here.
			foreach (KeyValuePair<int, ProcessActivity> entry in _activities) {
				(int processId, ProcessActivity activity) = entry;
				TimeSpan quietFor = now - activity.LastListingAt;
				// A burst ends after BurstQuietPeriod (2 min) without listings. A process still
				// below the threshold is kept for the whole BurstWindow (5 min) so that its
				// rolling window can still fill.
				if (activity.IsEnumerating) {
					if (quietFor < BurstQuietPeriod) {
						continue;
					}
					LogBurstEnded(activity);
				}
				else if (quietFor < BurstWindow) {
					continue;
				}
				_activities.Remove(processId);
			}
		}
	}

	/// <summary>
	/// Logs the drive-wide listing summary and starts a new one: the listing count, how many began a
	/// listing, the per-process tallies and the search patterns behind them. Called from the sweep
	/// job once a period, so a drive with no listing produces no log line at all.
	/// </summary>
	public void ReportListings() => ReportListings(periodOver: false);

	public void Dispose()
	{
		IScheduledJob? sweepJob;
		lock (_lock) {
			foreach (ProcessActivity activity in _activities.Values.Where(a => a.IsEnumerating)) {
				LogBurstEnded(activity);
			}
			_activities.Clear();
			// Set under the lock so that later listings neither record activity nor start a new
			// sweep.
			_disposed = true;
			sweepJob = _sweepJob;
			_sweepJob = null;
		}
		// Cancelled outside the lock, so a sweep in progress can still take _lock and finish.
		sweepJob?.CancelAsync().RunSync();
		// periodOver forces the summary even though ListingReportPeriod has not elapsed, so the
		// last partial period is logged at unmount.
		ReportListings(periodOver: true);
	}

	/// <summary>
	/// The top-level folder of <paramref name = "path" />, for grouping enumeration by where it lands.
	/// </summary>
	static string TopLevelFolder(string path)
	{
		// The search starts at 1 to skip the leading backslash. "\Docs\a\b" gives "\Docs", "\Docs"
		// stays as it is, and "" becomes "\".
		int slash = path.Length > 1 ? path.IndexOf('\\', 1) : -1;
		return slash > 0 ? path[..slash] : path.Length == 0 ? "\\" : path;
	}

	void WatchForBurst(int processId, string path, string searchPattern)
	{
		// The name is resolved before the lock is taken, so the resolver is never called while
		// _lock is held.
		DokanCaller caller = new DokanCaller(processId, _processInfoResolver.GetProcessName(processId));
		DateTimeOffset now = _timeProvider.GetUtcNow();
		lock (_lock) {
			if (_disposed) {
				return;
			}
			if (!_activities.TryGetValue(processId, out ProcessActivity? activity)) {
				activity = new ProcessActivity(caller, now);
				_activities.Add(processId, activity);
			}
			// Record returns true once, on the listing that reaches BurstThreshold. Only that
			// listing logs the start.
			if (activity.Record(now, TopLevelFolder(path), searchPattern ?? "*")) {
				LogBurst("Process is enumerating the drive", activity, now - activity.FirstListingAt);
			}
			EnsureSweeping();
		}
	}

	void ReportListings(bool periodOver)
	{
		ConcurrentDictionary<int, ListingTally> tallies;
		TimeSpan period;
		lock (_lock) {
			DateTimeOffset now = _timeProvider.GetUtcNow();
			period = now - _listingsSince;
			// The sweep runs every 30 s, but the summary waits until 5 min have passed, so roughly
			// every tenth sweep writes it.
			if (!periodOver && period < ListingReportPeriod) {
				return;
			}
			_listingsSince = now;
			// Only the swap happens under the lock. The tallies are summed and rendered afterwards
			// from the detached dictionary.
			tallies = Interlocked.Exchange(ref _listings, new ConcurrentDictionary<int, ListingTally>());
			// Reset so that the next listing logs the opening of a new period.
			Volatile.Write(ref _periodHasListing, 0);
		}
		// A period without listings writes nothing.
		if (tallies.IsEmpty) {
			return;
		}
		int listings = tallies.Values.Sum(t => t.Count);
		int firstListings = tallies.Values.Sum(t => t.FirstListings);
		string byProcess = DescribeByProcess(tallies);
		_logger.Info(
			"Drive listings by process",
			listings,
			firstListings,
			period,
			byProcess);
	}

	Task SweepAsync(CancellationToken cancellationToken)
	{
		ReportEndedBursts();
		ReportListings();
		StopWhenIdle();
		return Task.CompletedTask;
	}

	void StopWhenIdle()
	{
		IScheduledJob? sweepJob = null;
		lock (_lock) {
			// The sweep stops only when no process is tracked and no listing is tallied. The next
			// listing restarts it through EnsureSweeping.
			if (_sweepJob is not null && _activities.Count == 0 && _listings.IsEmpty) {
				sweepJob = _sweepJob;
				Volatile.Write(ref _sweepJob, null);
			}
		}
		// The sweep is cancelling itself here, so the cancellation is not waited on.
		sweepJob?.CancelAsync();
	}

	/// <summary>
	/// Starts the periodic sweep that reports bursts once listings go quiet. Caller holds
	/// <see cref = "_lock" />.
	/// </summary>
	void EnsureSweeping()
	{
		if (_disposed || _sweepJob is not null) {
			return;
		}
		// The report period restarts with the sweep, so the first summary comes one full
		// ListingReportPeriod after the sweep starts.
		_listingsSince = _timeProvider.GetUtcNow();
		Volatile.Write(ref _sweepJob, _scheduler.Schedule(SweepJobName, SweepPeriod, SweepAsync));
	}

	/// <summary>
	/// Renders the tallies as a bounded, most-active-first list:
	/// <c>name (pid 16988): 1284 (first: 1283) [...], ... +3 more</c>. At most
	/// <see cref = "MaxReportedProcesses" /> processes are named — one period can touch hundreds,
	/// and a line listing them all would defeat a summary.
	/// </summary>
	string DescribeByProcess(ConcurrentDictionary<int, ListingTally> tallies)
	{
		IEnumerable<string> reported = tallies
			.OrderByDescending(t => t.Value.Count)
			.Take(MaxReportedProcesses)
			.Select(t => {
				DokanCaller caller = new DokanCaller(t.Key, _processInfoResolver.GetProcessName(t.Key));
				string searchPatterns = string.Join(", ", t.Value.SearchPatterns.Order(StringComparer.Ordinal));
				return $"{caller}: {t.Value.Count} (first: {t.Value.FirstListings}) [{searchPatterns}]";
			});
		string result = string.Join(", ", reported);
		// Counts every process, not only the shown ones. For example, 13 processes are rendered as
		// 10 names followed by "+3 more".
		int omitted = tallies.Count - MaxReportedProcesses;
		return omitted > 0 ? $"{result} +{omitted} more" : result;
	}

	void LogBurstEnded(ProcessActivity activity) =>
		LogBurst("Process stopped enumerating the drive", activity, activity.LastListingAt - activity.FirstListingAt);

	void LogBurst(string message, ProcessActivity activity, TimeSpan elapsed)
	{
		DokanCaller caller = activity.Caller;
		int firstListings = activity.FirstListings;
		string sample = activity.DescribeSample();
		_logger.Info(message, caller, firstListings, elapsed, sample);
	}

	/// <summary>
	/// The recent activity of one process: a rolling window of its listings until they reach the
	/// burst threshold, then a running tally of the enumeration.
	/// </summary>
	sealed class ProcessActivity
	{
		readonly Queue<(DateTimeOffset At, string RootFolder, string SearchPattern)> _recentListings = new();
		readonly Sample _rootFolders;
		readonly Sample _searchPatterns;

		public ProcessActivity(DokanCaller caller, DateTimeOffset firstListingAt)
		{
			Caller = caller;
			_rootFolders = new Sample(MaxSampledRootFolders, StringComparer.OrdinalIgnoreCase);
			_searchPatterns = new Sample(MaxSampledSearchPatterns, StringComparer.Ordinal);
			FirstListingAt = firstListingAt;
			LastListingAt = firstListingAt;
		}

		public DokanCaller Caller { get; }

		public DateTimeOffset FirstListingAt { get; private set; }

		public DateTimeOffset LastListingAt { get; private set; }

		public int FirstListings { get; private set; }

		public bool IsEnumerating { get; private set; }

		/// <summary>
		/// Records one listing and reports whether it is the one that tipped the process into a burst.
		/// </summary>
		public bool Record(DateTimeOffset at, string rootFolder, string searchPattern)
		{
			LastListingAt = at;
			if (IsEnumerating) {
				FirstListings++;
				AddSamples(rootFolder, searchPattern);
				return false;
			}
			_recentListings.Enqueue((at, rootFolder, searchPattern));
			// Drops listings older than BurstWindow. The queue never empties here, because the
			// listing just enqueued is 0 old.
			while (at - _recentListings.Peek().At >= BurstWindow) {
				_recentListings.Dequeue();
			}
			// For example, the 100th listing within 5 minutes starts the burst.
			if (_recentListings.Count < BurstThreshold) {
				return false;
			}
			IsEnumerating = true;
			// The burst's start moves back to the oldest listing still in the window, so the
			// logged duration covers the listings that built up the burst.
			FirstListingAt = _recentListings.Peek().At;
			FirstListings = _recentListings.Count;
			foreach ((DateTimeOffset _, string burstRoot, string burstPattern) in _recentListings) {
				AddSamples(burstRoot, burstPattern);
			}
			// From here on, only counters and bounded samples grow, so memory stays fixed however
			// long the burst lasts.
			_recentListings.Clear();
			return true;
		}

		public string DescribeSample() =>
			$"rootFolders: {_rootFolders}, searchPatterns: {_searchPatterns}";

		void AddSamples(string rootFolder, string searchPattern)
		{
			_rootFolders.Add(rootFolder);
			_searchPatterns.Add(searchPattern);
		}
	}

	/// <summary>
	/// The listings one process has made in the current report period: how many, of which
	/// began one, and with which search patterns.
	/// </summary>
	sealed class ListingTally
	{
		readonly ConcurrentDictionary<string, byte> _searchPatterns = new(StringComparer.Ordinal);
		int _count;
		int _firstListings;
		int _searchPatternCount;

		public int Count => Volatile.Read(ref _count);

		public int FirstListings => Volatile.Read(ref _firstListings);

		public IEnumerable<string> SearchPatterns => _searchPatterns.Keys;

		public void Add(string searchPattern, bool isFirstListing)
		{
			Interlocked.Increment(ref _count);
			if (isFirstListing) {
				Interlocked.Increment(ref _firstListings);
			}
			// Keeps only the first few distinct patterns. TryAdd makes a pattern arriving on two
			// threads at once count only once.
			if (Volatile.Read(ref _searchPatternCount) < MaxSampledSearchPatterns
				&& !_searchPatterns.ContainsKey(searchPattern)
				&& _searchPatterns.TryAdd(searchPattern, 0)) {
				Interlocked.Increment(ref _searchPatternCount);
			}
		}
	}

	/// <summary>
	/// A bounded sample of the distinct values a burst touched: the first few, sorted, plus a
	/// count of the distinct values left out once the budget is spent.
	/// </summary>
	sealed class Sample
	{
		readonly SortedSet<string> _shown;
		readonly HashSet<string> _omitted;
		readonly int _capacity;

		public Sample(int capacity, StringComparer comparer)
		{
			_capacity = capacity;
			_shown = new SortedSet<string>(comparer);
			_omitted = new HashSet<string>(comparer);
		}

		public void Add(string value)
		{
			// A value already shown is ignored. _omitted holds each distinct value that arrived
			// after the capacity was reached.
			if (_shown.Contains(value)) {
				return;
			}
			// The first _capacity distinct values in arrival order are kept. The SortedSet only
			// orders their display.
			if (_shown.Count < _capacity) {
				_shown.Add(value);
			}
			else {
				_omitted.Add(value);
			}
		}

		public override string ToString() => _omitted.Count switch {
			0 => $"[{string.Join(", ", _shown)}]",
			_ => $"[{string.Join(", ", _shown)}] +{_omitted.Count} more",
		};
	}
}
