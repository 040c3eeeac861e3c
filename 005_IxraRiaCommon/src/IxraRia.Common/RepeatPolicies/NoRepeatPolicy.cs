namespace IxraRia.Common.RepeatPolicies;

/// <inheritdoc/>
/// <remarks>
/// <para>Use the repeat policy that does not repeat. Evaluate always reports false, so any repetition ceases right away
/// on the first failure.</para>
/// </remarks>
public sealed class NoRepeatPolicy : IRepeatPolicy
{
    /// <inheritdoc/>
    public RepeatPolicyResult Evaluate(int attempt)
    {
        // The attempt is not checked; any value, negative included, gets the stop result.
        return new RepeatPolicyResult(NeedRepeat: false, Delay: null);
    }

    /// <inheritdoc/>
    public override string ToString() => "RepeatPolicy(NoRepeat)";
}
