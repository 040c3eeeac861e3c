/*
 * Schedules repeated update checks and raises UpdateAvailable with the version and download link
 * each time a check returns a newer version. StartAsync registers one recurring job and subscribes
 * to NewerVersionFound; StopAsync unsubscribes and cancels the job. _lifecycleLock makes the two
 * run one at a time. The configured interval is replaced by the fallback when it is not positive,
 * and raised to the minimum when it is shorter. Notice of a version other than the last one found
 * triggers an immediate run of the job.
 */
using System.Diagnostics;
using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Common.Scheduling;
using StaticAppInfo = IxraRia.Configuration.ApplicationInfo.StaticAppInfo;

namespace IxraRia.Application.Services;

internal sealed class UpdateNotificationsService : IUpdateNotificationsService
{
	private const string JobName = "update-check";

	private const int DefaultFallbackCheckIntervalHours = 12;

	private static readonly TimeSpan DefaultMinimumScheduledInterval = TimeSpan.FromMinutes(1.0);

	private readonly IUpdateService _updateService;

	private readonly UpdateConfig _config;

	private readonly IScheduler _scheduler;

	private readonly TimeSpan _minimumScheduledInterval;

	private readonly TimeSpan _fallbackCheckInterval;

	private readonly ILogger _logger = LogManager.GetLogger();

	private readonly SemaphoreSlim _lifecycleLock = new SemaphoreSlim(1, 1);

	private IScheduledJob? _job;

	private string? _lastFoundVersion;

	public event Action<UpdateAvailableEventArgs>? UpdateAvailable;

	public UpdateNotificationsService(IUpdateService updateService, UpdateConfig config, IScheduler scheduler, TimeSpan? minimumScheduledInterval = null, int fallbackCheckIntervalHours = DefaultFallbackCheckIntervalHours)
	{
		_updateService = updateService;
		_config = config;
		_scheduler = scheduler;
		// A non-positive minimum or fallback is replaced by its default. For example, a fallback
		// of 0 becomes 12 hours, and a minimum of −5 s becomes 1 minute.
		_minimumScheduledInterval = minimumScheduledInterval ?? DefaultMinimumScheduledInterval;
		if (_minimumScheduledInterval <= TimeSpan.Zero)
		{
			_minimumScheduledInterval = DefaultMinimumScheduledInterval;
		}
		if (fallbackCheckIntervalHours <= 0)
		{
			fallbackCheckIntervalHours = DefaultFallbackCheckIntervalHours;
		}
		_fallbackCheckInterval = TimeSpan.FromHours(fallbackCheckIntervalHours);
	}

	public async Task StartAsync()
	{
		await _lifecycleLock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			if (_job != null)
			{
				// This is also logged and rethrown by the catch below. A second start therefore
				// fails loudly and leaves the existing job in place.
				throw new InvalidOperationException("Update notifications scheduler already started. Call StopAsync before StartAsync.");
			}
			TimeSpan checkInterval = GetNewVersionCheckInterval();
			TimeSpan delayBetweenChecks = GetDelayBetweenChecks(checkInterval);
			_logger.Debug("Starting update notifications scheduler", StaticAppInfo.AppVersion, checkInterval, delayBetweenChecks, _config);
			_job = _scheduler.Schedule("update-check", delayBetweenChecks, CheckForNewVersionSafeAsync, TimeSpan.Zero);
			// The subscription comes after scheduling, so a Schedule call that throws leaves no
			// handler attached.
			_updateService.NewerVersionFound += OnNewerVersionFound;
			_logger.Info("Started update notifications scheduler.");
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Failed to start update notifications scheduler", _config);
			throw;
		}
		finally
		{
			_lifecycleLock.Release();
		}
	}

	public async Task StopAsync()
	{
		await _lifecycleLock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// Calling StopAsync with no job running does nothing.
			if (_job != null)
			{
				_logger.Debug("Stopping update notifications scheduler", _config);
				_updateService.NewerVersionFound -= OnNewerVersionFound;
				await _job.CancelAsync().ConfigureAwait(continueOnCapturedContext: false);
				_job = null;
				_logger.Debug("Update notifications scheduler stopped", _config);
			}
		}
		finally
		{
			_lifecycleLock.Release();
		}
	}

	/// <summary>
	/// Any interval below the minimum is raised to it. For example, 30 s with the default minimum
	/// becomes 1 minute, while 12 hours stays 12 hours.
	/// </summary>
	internal TimeSpan GetDelayBetweenChecks(TimeSpan checkInterval)
	{
		if (checkInterval < _minimumScheduledInterval)
		{
			return _minimumScheduledInterval;
		}
		return checkInterval;
	}

	private TimeSpan GetNewVersionCheckInterval()
	{
		TimeSpan interval = _config.NewVersionCheckInterval;
		if (interval <= TimeSpan.Zero)
		{
			_logger.Info("Invalid update check interval; fallback to configured default.", interval, _fallbackCheckInterval, _config);
			interval = _fallbackCheckInterval;
		}
		return interval;
	}

	/// <summary>
	/// Runs on whatever thread raises the event, so it uses volatile reads to see values written by
	/// checks. While no check has found anything, the last version is null and any version triggers
	/// a run. A version equal to the last one found means the last check already saw it. If
	/// TryRunNow returns false, nothing is logged.
	/// </summary>
	private void OnNewerVersionFound(string version)
	{
		string lastFoundVersion = Volatile.Read(ref _lastFoundVersion);
		if (!(version == lastFoundVersion))
		{
			IScheduledJob job = Volatile.Read(ref _job);
			if (job != null && job.TryRunNow())
			{
				_logger.Info("A newer version than the last update check found was published; checking now.", version, lastFoundVersion);
			}
		}
	}

	/// <summary>
	/// A null result means no newer version was found, and nothing is recorded. The version is
	/// stored before UpdateAvailable is raised, so a later notice for the same version is ignored.
	/// Subscriber errors are logged apart from check errors. An OperationCanceledException is
	/// ignored only when this job's token was cancelled; otherwise it is logged like any other
	/// failure.
	/// </summary>
	private async Task CheckForNewVersionSafeAsync(CancellationToken cancellationToken)
	{
		_logger.Trace("Checking for new version", StaticAppInfo.AppVersion, _config.ReleaseInfoUri, _config);
		Stopwatch stopwatch = Stopwatch.StartNew();
		try
		{
			NewVersionInfo newVersion = await _updateService.CheckForNewVersion(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (newVersion == null)
			{
				return;
			}
			Volatile.Write(ref _lastFoundVersion, newVersion.Version);
			try
			{
				UpdateAvailableEventArgs obj = new UpdateAvailableEventArgs(newVersion.Version, newVersion.DownloadLink);
				this.UpdateAvailable?.Invoke(obj);
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Failed to process update availability", newVersion);
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Unhandled exception during update check", _config);
		}
		finally
		{
			_logger.Trace("Update check finished", stopwatch.Elapsed, _config);
		}
	}
}
