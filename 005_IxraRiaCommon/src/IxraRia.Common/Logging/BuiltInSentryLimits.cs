namespace IxraRia.Common.Logging;

/// <summary>
/// The limits compiled into the app.
/// </summary>
internal sealed class BuiltInSentryLimits : ISentryLimitsSource
{
    /// <summary>
    /// Always the compiled defaults, so the value never changes during a run.
    /// </summary>
    public SentryLimits Current => SentryLimits.Default;
}
