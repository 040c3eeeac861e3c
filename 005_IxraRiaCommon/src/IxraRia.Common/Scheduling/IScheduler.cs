namespace IxraRia.Common.Scheduling;

/// <summary>
/// A cancellable handle over a scheduled recurring job.
/// </summary>
public interface IScheduledJob
{
    /// <summary>The name the job was scheduled under.</summary>
    string Name { get; }

    /// <summary>
    /// Asks for the next occurrence to run immediately. Returns <c>false</c> if the request was
    /// not accepted.
    /// </summary>
    bool TryRunNow();

    /// <summary>Stops scheduling further occurrences; completes once the job has stopped.</summary>
    Task CancelAsync();
}

/// <summary>
/// Runs operations on a schedule.
/// </summary>
public interface IScheduler
{
    /// <summary>Schedules <paramref name="run"/>, returning a handle to stop it.</summary>
    IScheduledJob Schedule(string name, TimeSpan period, Func<CancellationToken, Task> run, TimeSpan? firstRunAfter = null);
}
