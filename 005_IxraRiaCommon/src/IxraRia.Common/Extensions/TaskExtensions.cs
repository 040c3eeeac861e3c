namespace IxraRia.Common.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Blocks until a scheduled task has begun to run (or has already ended), so a worker started with
    /// <see cref="Task.Run(Action, CancellationToken)"/> is known to be running when the caller goes on.
    /// </summary>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled while waiting.</exception>
    public static void WaitUntilRun(this Task task, CancellationToken cancellationToken)
    {
        var spinWait = new SpinWait();
        while (task.Status is TaskStatus.Created or TaskStatus.WaitingForActivation or TaskStatus.WaitingToRun)
        {
            cancellationToken.ThrowIfCancellationRequested();
            spinWait.SpinOnce();
        }
    }

    /// <summary>Waits for the task and returns its result, rethrowing its exception as it is.</summary>
    public static T RunSync<T>(this Task<T> task)
    {
        return task.ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>Waits for the task, rethrowing its exception as it is.</summary>
    public static void RunSync(this Task task)
    {
        task.ConfigureAwait(false).GetAwaiter().GetResult();
    }
}
