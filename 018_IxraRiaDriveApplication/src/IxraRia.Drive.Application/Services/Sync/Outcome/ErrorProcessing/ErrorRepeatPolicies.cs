using IxraRia.Common.RepeatPolicies;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

/// <summary>
/// Retry schedules attached to Repeat solutions. With delays doubling from 2 s, ConnectionLost
/// reaches its 12 minute cap at the tenth delay, because 2·2^9 = 1024 s is more than 720 s.
/// </summary>
public static class ErrorRepeatPolicies
{
    /// <summary>
    /// Errors that are not identified get at most 3 attempts, spaced 3 s apart.
    /// </summary>
    public static IRepeatPolicy NotIdentifiedErrorPolicy { get; } = new ConstantDelayRepeatPolicy(
        maxAttempts: 3,
        delay: TimeSpan.FromSeconds(3)
    );

    /// <summary>
    /// Policy allows to 3 attempts with 3 second delay between attempts.
    /// </summary>
    public static IRepeatPolicy WaitUntilCloudDirectoryAvailablePolicy { get; } = new ConstantDelayRepeatPolicy(
        maxAttempts: 3,
        delay: TimeSpan.FromSeconds(3)
    );

    /// <summary>
    /// Policy for replaying a signature-lock restore: 3 attempts with 3 second delay between attempts.
    /// </summary>
    public static IRepeatPolicy RestoreReplayPolicy { get; } = new ConstantDelayRepeatPolicy(
        maxAttempts: 3,
        delay: TimeSpan.FromSeconds(3)
    );

    /// <summary>
    /// Policy for ConnectionLost represents exponential repeats with initial delay of 2 seconds, multiplier of 2 and max delay of 12 minutes.
    /// </summary>
    public static IRepeatPolicy ConnectionLostPolicy { get; } = new ExponentialDelayRepeatPolicy(
        maxRepeatCount: 10,
        initialDelay: TimeSpan.FromSeconds(2),
        factor: 2,
        maxDelay: TimeSpan.FromMinutes(12)
    );

    /// <summary>
    /// Policy for InternalServerError represents "stepped" exponential repeats with initial delay of 2 seconds,
    /// 5 first-stage attempts per sequence, multiplier of 2, max delay of 15 minutes and 39 attempts in total.
    /// </summary>
    public static IRepeatPolicy InternalServerErrorPolicy { get; } = new SteppedExponentialRepeatPolicy(
        maxRepeatCount: 39,
        initialDelay: TimeSpan.FromSeconds(2),
        stepSize: 5,
        factor: 2,
        maxDelay: TimeSpan.FromMinutes(15)
    );
}
