namespace IxraRia.Common.RepeatPolicies;

/// <summary>
/// Repeat policy that adds an exponential delay with a step size.
/// </summary>
public sealed class SteppedExponentialRepeatPolicy : IRepeatPolicy
{
    #region Private Fields and Constructor

    /// <summary>
    /// Fields are set once in the constructor, so an instance never changes after construction.
    /// </summary>
    private readonly int? _maxRepeatCount;
    private readonly TimeSpan _initialDelay;
    private readonly int _stepSize;
    private readonly double _factor;
    private readonly TimeSpan _maxDelay;

    /// <summary>
    /// Initializes a new instance of the <see cref="SteppedExponentialRepeatPolicy"/> class.
    /// </summary>
    /// <param name="maxRepeatCount"> Maximum number of repetitions allowed.
    /// If the value is <see langword="null"/>, the policy does not limit the number of repetitions.</param>
    /// <param name="initialDelay">Initial delay before the first repetition.
    /// The delay is calculated using exponential growth and the step size parameter.</param>
    /// <param name="stepSize">Defines how often the exponential delay increases.
    /// For example, with a step size of <c>2</c>, the delay grows after every second attempt.</param>
    /// <param name="factor">Exponential growth factor used to calculate the delay.
    /// The final delay is calculated as <c>initialDelay * factor^(attempt / stepSize)</c>.
    /// The value must be greater than or equal to <c>1.0</c>.</param>
    /// <param name="maxDelay">The maximum delay allowed by the policy.
    /// Calculated delays that exceed this value will be limited to <paramref name="maxDelay"/>.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when <paramref name="stepSize"/> is less than <c>1</c>.
    /// Thrown when <paramref name="factor"/> is less than <c>1.0</c>.</exception>
    public SteppedExponentialRepeatPolicy(
        int? maxRepeatCount,
        TimeSpan initialDelay,
        int stepSize,
        double factor,
        TimeSpan maxDelay)
    {
        // Guards the integer division by the step size in Evaluate.
        ArgumentOutOfRangeException.ThrowIfLessThan(stepSize, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(factor, 1.0);

        this._maxRepeatCount = maxRepeatCount;
        this._initialDelay = initialDelay;
        this._stepSize = stepSize;
        this._factor = factor;
        this._maxDelay = maxDelay;
    }

    #endregion

    /// <inheritdoc/>
    public RepeatPolicyResult Evaluate(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);

        // Zero-based like the other policies: maxRepeatCount 4 lets attempts 0–3 repeat.
        var needRepeat = this._maxRepeatCount is null || attempt < this._maxRepeatCount.Value;
        if (!needRepeat)
        {
            return new RepeatPolicyResult(false, null);
        }

        // Integer division holds the exponent flat across a step. Example with step 2, initial 1s,
        // factor 3: attempts 0–1 give 1s, 2–3 give 3s, 4–5 give 9s.
        var exponentialStep = attempt / this._stepSize;
        var delayTotalSeconds = this._initialDelay.TotalSeconds * Math.Pow(this._factor, exponentialStep);

        // A huge exponent under unlimited repeats overflows double or TimeSpan;
        // TimeSpan.FromSeconds would throw OverflowException, so the cap is returned directly.
        if (double.IsPositiveInfinity(delayTotalSeconds) || delayTotalSeconds >= TimeSpan.MaxValue.TotalSeconds)
        {
            return new RepeatPolicyResult(true, this._maxDelay);
        }

        var delay = TimeSpan.FromSeconds(delayTotalSeconds);

        return new RepeatPolicyResult(true, delay > this._maxDelay ? this._maxDelay : delay);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return
            $"RepeatPolicy(RepeatCount: {(this._maxRepeatCount is null ? "unlimited" : this._maxRepeatCount)}, InitialDelay: '{this._initialDelay}', StepSize: {this._stepSize}, Factor: {this._factor}, MaxDelay: '{this._maxDelay}')";
    }
}
