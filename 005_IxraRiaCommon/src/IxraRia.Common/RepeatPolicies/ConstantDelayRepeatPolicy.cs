namespace IxraRia.Common.RepeatPolicies;

/// <inheritdoc/>
/// <remarks>
/// <para>Use the constant-delay repeat policy:</para>
/// <example>
/// <code>
/// 
/// var repeatPolicy = new ConstantDelayRepeatPolicy(
///     maxAttempts: 10,          // repeat up to 10 times
///     delay: TimeSpan.FromMilliseconds(500));  // with a 500ms delay between repeats
/// 
/// // Get the result of the policy for the first attempt
/// var result = repeatPolicy.Evaluate(attempt: 0);
/// 
/// if (result.NeedRepeat)
/// {
///     await Task.Delay(result.Delay.Value);
///     // Repeat the operation
/// } 
/// else
/// {
///     // Stop repeating and handle the final failure
/// }
/// </code> 
/// </example>
/// </remarks>
public sealed class ConstantDelayRepeatPolicy(int? maxAttempts, TimeSpan? delay) : IRepeatPolicy
{
    /// <inheritdoc/>
    public RepeatPolicyResult Evaluate(int attempt)
    {
        // Attempts are counted from zero, so a negative one is meaningless.
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);

        // With maxAttempts 10, attempts 0–9 repeat and attempt 10 stops; with 0, nothing repeats.
        // The delay is returned even when NeedRepeat is false.
        var needRepeat = maxAttempts is null || attempt < maxAttempts;
        return new RepeatPolicyResult(needRepeat, delay);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return
            $"RepeatPolicy(RepeatCount: {(maxAttempts is null ? "unlimited" : maxAttempts)}, Delay: '{(delay is null ? "no delay" : delay)}')";
    }
}
