using IxraRia.Common.Logging;

namespace IxraRia.Common.Scheduling;

/// <inheritdoc/>
public sealed class WallClockScheduler : IScheduler
{
    private readonly ILogger _logger = LogManager.GetLogger();
    /// <summary>
    /// Guards _jobs, every job's state and timing fields, _disposed and _jobsAtDispose. _wake is
    /// swapped with Interlocked instead.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Job> _jobs = [];
    private readonly TimeProvider _time;
    private readonly CancellationTokenSource _stopCts = new();
    private readonly CancellationToken _stopping;
    private readonly Task _loop;
    /// <summary>
    /// Each signal completes once. Wake installs a fresh one, so each table change wakes the loop
    /// once.
    /// </summary>
    private TaskCompletionSource _wake = NewWakeSignal();
    private bool _disposed;
    private Job[] _jobsAtDispose = [];

    /// <summary>The longest length of one uninterrupted sleep.</summary>
    private static readonly TimeSpan MaxUninterruptedWait = TimeSpan.FromMinutes(1);

    /// <summary>Creates a scheduler on the given clock and starts its wait loop.</summary>
    /// <param name="timeProvider">The date and time source — the real one, or a test one that stands time still.</param>
    public WallClockScheduler(TimeProvider timeProvider)
    {
        this._time = timeProvider;
        this._stopping = this._stopCts.Token;
        // The loop runs from construction until Dispose cancels the stop signal.
        this._loop = Task.Run(this.RunLoopAsync);
    }

    /// <inheritdoc/>
    public IScheduledJob Schedule(
        string name,
        TimeSpan period,
        Func<CancellationToken, Task> run,
        TimeSpan? firstRunAfter = null)
    {
        // A zero period would make a job due again as soon as each run finishes.
        if (period <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(period), period, "A period is a positive length of time.");

        Job job;
        DateTimeOffset firstRunUtc;
        lock (this._gate)
        {
            // Checked under the gate so no job can join after Dispose has taken its snapshot; such
            // a job would never be cancelled.
            ObjectDisposedException.ThrowIf(this._disposed, this);
            job = new Job(this, name, run, period);
            // With no firstRunAfter, the first run waits one period; TimeSpan.Zero makes it due on
            // the loop's next pass.
            firstRunUtc = job.Arm(firstRunAfter ?? period);
            this._jobs.Add(job);
        }

        this._logger.Debug("Job scheduled", job.Name, firstRunUtc, job.Period);
        // Outside the gate. Without it, a job due sooner than the loop's current sleep would wait
        // out that sleep.
        this.Wake();
        return job;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Job[] jobs;
        lock (this._gate)
        {
            if (this._disposed)
                return;
            this._disposed = true;
            jobs = this._jobs.ToArray();
            // Kept because Job.Cancel removes jobs from _jobs, and DisposeAsync still has to await
            // their runs.
            this._jobsAtDispose = jobs;
        }

        // Cancelled outside the gate; Job.Cancel takes the gate itself and wakes the loop.
        foreach (var job in jobs)
            job.Cancel();

        // The stop signal is cancelled before its source is disposed, so the loop and every linked
        // job token see cancellation.
        this._stopCts.Cancel();
        this.Wake();
        this._stopCts.Dispose();
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Dispose returns early on a second call, so DisposeAsync after Dispose still awaits the
        // runs.
        this.Dispose();
        Job[] jobs;
        lock (this._gate)
            jobs = this._jobsAtDispose;

        // Each job is already cancelled, so CancelAsync only waits for a run still in flight.
        foreach (var job in jobs)
            await job.CancelAsync().ConfigureAwait(false);
        // The loop catches its own exceptions, so this await only waits for it to end.
        await this._loop.ConfigureAwait(false);
    }

    /// <summary>
    /// Continuations run asynchronously, so completing the signal from Wake never runs the loop
    /// inline on the caller's thread, possibly inside a job's finally.
    /// </summary>
    private static TaskCompletionSource NewWakeSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Shakes the waiting loop out of sleep so that it reads the table again.</summary>
    private void Wake()
    {
        // Swap first, then complete the old signal. A loop holding the old one wakes; a loop
        // reading afterwards gets the new one and sees the table as already changed.
        var signal = Interlocked.Exchange(ref this._wake, NewWakeSignal());
        signal.TrySetResult();
    }

    /// <summary>Wait for the first job to be due, or for a changed table, until the stop signal is issued.</summary>
    private async Task RunLoopAsync()
    {
        var stopping = this._stopping;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                // Сигнал пробуждения берётся ДО чтения таблицы: иначе всё, что случится до этого чтения (плановая
                // работа задачи больше периода, повтор через «зазор»), успеет погасить сигнал и попадёт в спячку
                // на минуту мимо срока.
                var wake = Volatile.Read(ref this._wake);
                var untilNext = this.StartDueJobs();
                if (untilNext == Timeout.InfiniteTimeSpan)
                {
                    // With no waiting job there is no timer at all; only a Wake or the stop ends
                    // this wait.
                    await wake.Task.WaitAsync(stopping).ConfigureAwait(false);
                    continue;
                }

                // Sleeps at most one minute, so a wall-clock change is noticed without a Wake.
                // Example: due in 3h and the clock jumps 2h ahead; it is caught at the next slice.
                var slice = untilNext < MaxUninterruptedWait ? untilNext : MaxUninterruptedWait;
                using var sleepCts = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                // Uses the scheduler's TimeProvider, so a test clock controls the sleep as well.
                var sleep = Task.Delay(slice, this._time, sleepCts.Token);
                // WhenAny does not throw on a cancelled sleep; stopping is seen by the loop
                // condition.
                await Task.WhenAny(sleep, wake.Task).ConfigureAwait(false);
                // Незавершённый сон отменяется, чтобы его таймер не оставался висеть.
                sleepCts.Cancel();
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Тихая остановка по заказу планировщика.
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good; jobs remain in the table but never start
            // again.
            this._logger.Error(ex, "The scheduler loop stopped; no scheduled job runs from here on.");
        }
    }

    /// <summary>Starts every job whose moment has come and returns the wait until the next job is due.</summary>
    private TimeSpan StartDueJobs()
    {
        // Read once, so every job in this pass is compared against the same moment.
        var now = this._time.GetUtcNow();
        var untilNext = Timeout.InfiniteTimeSpan;
        lock (this._gate)
        {
            foreach (var job in this._jobs)
            {
                // A running job is skipped and is re-armed only by FinishRun, so a job never
                // overlaps itself.
                if (!job.IsWaiting)
                    continue;

                var remaining = job.RemainingWait(now);
                // Under the gate StartRun only launches a task; the work itself runs outside the
                // lock.
                if (remaining <= TimeSpan.Zero)
                    job.StartRun();
                else if (untilNext == Timeout.InfiniteTimeSpan || remaining < untilNext)
                    untilNext = remaining;
            }
        }

        return untilNext;
    }

    /// <summary>The scheduler's job record.</summary>
    private sealed class Job : IScheduledJob
    {
        /// <summary>The scheduler that accepted the job.</summary>
        private readonly WallClockScheduler _owner;

        /// <summary>The job's piece of work.</summary>
        private readonly Func<CancellationToken, Task> _run;

        /// <summary>The cancellation signal's source, linked to the scheduler's stop signal.</summary>
        private readonly CancellationTokenSource _cts;

        /// <summary>The job's cancellation signal.</summary>
        private readonly CancellationToken _token;

        /// <summary>The current run.</summary>
        private Task _currentRun = Task.CompletedTask;

        /// <summary>The next run moment by the wall clock.</summary>
        private DateTimeOffset _dueUtc;

        /// <summary>How long the current wait was measured against the scheduler's clock.</summary>
        private TimeSpan _plannedWait;

        /// <summary>The moment the current wait was started on the scheduler's clock.</summary>
        private long _armedAtTimestamp;

        /// <summary>The job's current state.</summary>
        private JobState _state = JobState.Waiting;

        /// <summary>A request to run again right after the current run.</summary>
        private bool _runAgainOnceDone;

        /// <summary>Creates a job.</summary>
        public Job(
            WallClockScheduler owner,
            string name,
            Func<CancellationToken, Task> run,
            TimeSpan period)
        {
            this._owner = owner;
            this._run = run;
            // Linked to the scheduler's stop signal, so a run sees cancellation from either Cancel
            // or scheduler disposal.
            this._cts = CancellationTokenSource.CreateLinkedTokenSource(owner._stopping);
            this._token = this._cts.Token;

            this.Name = name;
            this.Period = period;
        }

        /// <inheritdoc/>
        public string Name { get; }

        /// <inheritdoc/>
        public TimeSpan Period { get; }

        /// <summary>True while the job is waiting idle to start — that is how the loop sees.</summary>
        public bool IsWaiting => this._state == JobState.Waiting;

        /// <inheritdoc/>
        public bool TryRunNow()
        {
            bool startsNow;
            lock (this._owner._gate)
            {
                // Returns true unless cancelled. A running job is flagged to run again right
                // after; a waiting one is re-armed to zero.
                switch (this._state)
                {
                    case JobState.Cancelled:
                        return false;
                    case JobState.Running:
                        this._runAgainOnceDone = true;
                        startsNow = true;
                        break;
                    default:
                        this.Arm(TimeSpan.Zero);
                        startsNow = false;
                        break;
                }
            }

            if (startsNow)
            {
                this._owner._logger.Debug("Job run brought forward to right after the run in flight", Name);
                return true;
            }

            this._owner._logger.Debug("Job run brought forward", Name);
            this._owner.Wake();
            return true;
        }

        /// <inheritdoc/>
        public void Cancel()
        {
            bool runInFlight;
            lock (this._owner._gate)
            {
                if (this._state == JobState.Cancelled)
                    return;
                runInFlight = this._state == JobState.Running;
                // Set under the gate before the token is cancelled, so FinishRun sees Cancelled
                // and does not re-arm.
                this._state = JobState.Cancelled;
                this._owner._jobs.Remove(this);
            }

            // Сигнал гасится, источник уходит. Прогон в полёте знает об этом и не будет пробовать больше ничего.
            this._cts.Cancel();
            this._cts.Dispose();
            this._owner._logger.Debug("Job cancelled", Name, runInFlight);
            // Заказчик ждёт уже не этот срок, а следующий, какой останется.
            this._owner.Wake();
        }

        /// <inheritdoc/>
        public async Task CancelAsync()
        {
            this.Cancel();
            Task currentRun;
            lock (this._owner._gate)
                currentRun = this._currentRun;
            // Once removed from _jobs the job is never started again, so _currentRun stays fixed.
            // Failures of the work are caught inside the run.
            await currentRun.ConfigureAwait(false);
        }

        /// <summary>Measures the next term of <paramref name="wait"/>; returns its moment by the wall clock.</summary>
        public DateTimeOffset Arm(TimeSpan wait)
        {
            // Both a wall-clock due time and a monotonic timestamp are recorded; RemainingWait
            // takes the smaller.
            this._dueUtc = this._owner._time.GetUtcNow() + wait;
            this._plannedWait = wait;
            this._armedAtTimestamp = this._owner._time.GetTimestamp();
            this._state = JobState.Waiting;
            return this._dueUtc;
        }

        /// <summary>How long is left to wait on the current measurement.</summary>
        public TimeSpan RemainingWait(DateTimeOffset nowUtc)
        {
            var byClock = this._dueUtc - nowUtc;
            var bySchedule = this._plannedWait - this._owner._time.GetElapsedTime(this._armedAtTimestamp);
            // Example: armed for 10 min. If the clock moves back 1h, byClock is 70 min and
            // bySchedule 10 min, so it waits 10. If the clock moves forward 1h, byClock is −50 min
            // and it is due at once. A clock change only brings a run forward.
            return byClock < bySchedule ? byClock : bySchedule;
        }

        /// <summary>Starts the job's run. Only from under the scheduler's <c>_gate</c>.</summary>
        public void StartRun()
        {
            // Set before the run starts. FinishRun needs the same gate, so it cannot re-arm before
            // the state and _currentRun are in place.
            this._state = JobState.Running;
            this._currentRun = Task.Run(this.RunOnceAsync);
        }

        /// <summary>The body of a single run: do the work and schedule the next one.</summary>
        private async Task RunOnceAsync()
        {
            try
            {
                await this._run(this._token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (this._token.IsCancellationRequested)
            {
                // Отменила своя задача или сервис — промолчать.
            }
            catch (Exception ex)
            {
                this._owner._logger.Error(ex, "Scheduled job failed; its schedule goes on.", Name);
            }
            finally
            {
                // Re-arms even after a failure, so one failed run does not end the schedule.
                this.FinishRun();
            }
        }

        /// <summary>Measures off the next term and shakes the sleeping loop. Called at the end of each run.</summary>
        private void FinishRun()
        {
            DateTimeOffset? nextRunUtc = null;
            lock (this._owner._gate)
            {
                // A job cancelled during its run stays out of the table.
                if (this._state == JobState.Running)
                {
                    // The period counts from the run's end: with a 10 min period and a 3 min run,
                    // starts are 13 min apart.
                    nextRunUtc = this.Arm(this._runAgainOnceDone ? TimeSpan.Zero : this.Period);
                    this._runAgainOnceDone = false;
                }
            }

            if (nextRunUtc is not null)
                this._owner._logger.Debug("Job run finished, next run scheduled", Name, nextRunUtc);
            // Wakes even when cancelled, so the loop recomputes its next wait without this job.
            this._owner.Wake();
        }
    }

    /// <summary>A job's states.</summary>
    private enum JobState
    {
        /// <summary>Waiting for its moment to start a run.</summary>
        Waiting,

        /// <summary>The run is in progress.</summary>
        Running,

        /// <summary>The job is cancelled for good.</summary>
        Cancelled,
    }
}
