namespace IxraRia.Common.RepeatPolicies
{
    /// <summary>
    /// Represents the result returned by an <see cref="IRepeatPolicy"/> after evaluating a retry attempt.
    /// Indicates whether a retry should be performed and, if so, what delay should be applied.
    /// </summary>
    /// <param name="NeedRepeat">Indicates whether the operation should be retried. <see langword="true"/> if a retry should be performed; otherwise, <see langword="false"/>.</param>
    /// <param name="Delay">The optional delay to wait before the next attempt. If <see langword="null"/>, the retry should occur immediately.</param>
    /// <remarks>
    /// <para>Example of a result that stops repetition:</para>
    /// <example>
    /// <code>
    /// var result = new RepeatPolicyResult(NeedRepeat: false, Delay: null);
    /// 
    /// if (result.NeedRepeat) // false
    /// {
    ///     // This code will not run
    /// }
    /// else
    /// {
    ///     // Stop repeating, operation failed
    /// }
    /// </code> 
    /// </example>
    /// </remarks>
    public record RepeatPolicyResult(bool NeedRepeat, TimeSpan? Delay);
}
