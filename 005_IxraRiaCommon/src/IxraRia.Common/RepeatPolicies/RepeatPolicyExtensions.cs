namespace IxraRia.Common.RepeatPolicies;

/// <summary>
/// Queries an <see cref="IRepeatPolicy"/> for the "drop it and idle" case — a call that did not help several times
/// running.
/// </summary>
public static class RepeatPolicyExtensions
{
    /// <summary>
    /// Returns how long to stay quiet after the given number of failures in a row.
    /// </summary>
    /// <param name="policy">The repeat policy whose <see cref="IRepeatPolicy.Evaluate"/> is consulted.</param>
    /// <param name="failuresInARow">
    /// How many failures in a row have stacked up so far (at least <c>1</c>).
    /// </param>
    /// <param name="ceiling">
    /// The value used when the policy gives no delay.
    /// </param>
    /// <returns>
    /// <c>policy.Evaluate(failuresInARow - 1).Delay</c> — since the repeat policy counts the current attempt
    /// from zero; otherwise <c>ceiling</c>.
    /// </returns>
    public static TimeSpan PauseAfter(this IRepeatPolicy policy, int failuresInARow, TimeSpan ceiling)
    {
        // At least one failure is required, so the attempt passed on is never negative.
        ArgumentOutOfRangeException.ThrowIfLessThan(failuresInARow, other: 1);
        // Example: 3 failures consult attempt 2. The ceiling applies only when the policy returns
        // no delay. An ExponentialDelayRepeatPolicy past its count returns none, whereas
        // ConstantDelayRepeatPolicy returns its delay even after stopping.
        return policy.Evaluate(failuresInARow - 1).Delay ?? ceiling;
    }
}
