namespace IxraRia.Common.RepeatPolicies;

/// <inheritdoc/>
/// <remarks>
/// <para>Use the <c>ExponentialDelayRepeatPolicy</c> as follows:</para>
/// <example>
/// <code>
/// var policy = new RepeatPolicies.ExponentialDelayRepeatPolicy(
///     maxRepeatCount: 3,           // Maximum 3 repeats
///     initialDelay: TimeSpan.FromSeconds(1),  // Start with 1 second delay
///     factor: 2.0,                 // Exponential backoff with base 2
///     maxDelay: TimeSpan.FromSeconds(30)      // Cap at 30 seconds
/// );
/// 
/// // Evaluate for attempt 0:
/// var result = policy.Evaluate(attempt: 0);
/// // result.NeedRepeat = true, result.Delay = 1 second
/// 
/// // Evaluate for attempt 1:
/// result = policy.Evaluate(attempt: 1);
/// // result.NeedRepeat = true, result.Delay = 2 seconds (1 * 2^1)
/// 
/// // Evaluate for attempt 2:
/// result = policy.Evaluate(attempt: 2);
/// // result.NeedRepeat = true, result.Delay = 4 seconds (1 * 2^2)
/// 
/// // Evaluate for attempt 3:
/// result = policy.Evaluate(attempt: 3);
/// // result.NeedRepeat = false (maxRepeatCount reached)
/// </code> 
/// </example>
/// </remarks>
public sealed class ExponentialDelayRepeatPolicy : IRepeatPolicy
{
    #region Fields and Constructor

    /// <summary>
    /// Maximum number of repetitions. If null, repetitions are unlimited.
    /// </summary>
    private readonly int? _maxRepeatCount;

    /// <summary>
    /// Initial delay before the first repetition. Must be non-negative.
    /// </summary>
    private readonly TimeSpan _initialDelay;

    /// <summary>
    /// Exponential factor. Must be at least 1.0.
    /// </summary>
    private readonly double _factor;

    /// <summary>
    /// Maximum delay that can be reached. The calculated delay will not exceed this value.
    /// </summary>
    private readonly TimeSpan _maxDelay;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExponentialDelayRepeatPolicy"/> class.
    /// </summary>
    /// <param name="maxRepeatCount">The maximum number of repetitions allowed. If <c>null</c>, repetitions are unlimited.</param>
    /// <param name="initialDelay">The initial delay before the first repetition. Must be non-negative.</param>
    /// <param name="factor">The exponential factor used to increase the delay. Must be at least <c>1.0</c>.</param>
    /// <param name="maxDelay">The maximum delay that can be generated. The calculated delay will never exceed this value.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when <paramref name="factor"/> is less than <c>1.0</c>.
    /// </exception>
    public ExponentialDelayRepeatPolicy(int? maxRepeatCount, TimeSpan initialDelay, double factor, TimeSpan maxDelay)
    {
        // Only the factor is checked. A factor below 1 would make each delay shorter than the one
        // before.
        ArgumentOutOfRangeException.ThrowIfLessThan(factor, other: 1.0);
        this._maxRepeatCount = maxRepeatCount;
        this._initialDelay = initialDelay;
        this._factor = factor;
        this._maxDelay = maxDelay;
    }

    #endregion

    /// <inheritdoc/>
    public RepeatPolicyResult Evaluate(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);

        // Determine whether an additional repeat is allowed based on the maximum repeat count.
        var needRepeat = this._maxRepeatCount is null || attempt < this._maxRepeatCount.Value;
        // Zero-based count: maxRepeatCount 3 lets attempts 0, 1 and 2 repeat.
        if (!needRepeat)
        {
            // The stop result carries no delay, so PauseAfter falls back to its ceiling here.
            return new RepeatPolicyResult(false, null);
        }

        // Compute the base delay and apply the exponential factor.
        var delayTotalSeconds = this._initialDelay.TotalSeconds * Math.Pow(this._factor, attempt);

        // Handle potential overflow conditions in floating-point arithmetic.
        if (double.IsPositiveInfinity(delayTotalSeconds) || delayTotalSeconds >= TimeSpan.MaxValue.TotalSeconds)
        {
            // With unlimited repeats, Math.Pow grows past double range, for example factor 2 at
            // attempt 1100. TimeSpan.FromSeconds would throw OverflowException at such sizes, so
            // the cap is returned directly.
            return new RepeatPolicyResult(true, this._maxDelay);
        }

        // Example: initial 1s, factor 2, attempt 5 gives 32s; with maxDelay 30s the result is 30s.
        // Factor 1.0 gives a constant delay.
        var delay = TimeSpan.FromSeconds(delayTotalSeconds);

        // Enforce the maximum delay constraint and return the computed delay.
        return new RepeatPolicyResult(true, delay > this._maxDelay ? this._maxDelay : delay);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return
            $"RepeatPolicy(RepeatCount: {(this._maxRepeatCount is null ? "unlimited" : this._maxRepeatCount)}, InitialDelay: '{this._initialDelay}', Factor: {this._factor}, MaxDelay: '{this._maxDelay}')";
    }
}
