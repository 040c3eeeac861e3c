namespace IxraRia.UiAutomation;

/// <summary>
/// Thrown by the throwing automation overloads when an operation cannot be performed
/// against the visible, enabled UI. Carries the classified <see cref="Result"/> and the
/// target <see cref="AutomationId"/> for deterministic scenario failures.
/// </summary>
public sealed class UiAutomationException : Exception
{
    /// <param name="result">Classified failure outcome.</param>
    /// <param name="automationId">Target automation id, or <c>null</c>/empty when no
    /// control was located.</param>
    /// <param name="operation">Name of the failing operation (for diagnostics).</param>
    /// <param name="detail">Optional short human-readable diagnostic.</param>
    public UiAutomationException(
        UiActionResult result,
        string? automationId,
        string operation,
        string? detail = null)
        : base(BuildMessage(result, automationId, operation, detail))
    {
        Result = result;
        AutomationId = automationId;
        Operation = operation;
    }

    /// <summary>Classified failure outcome.</summary>
    public UiActionResult Result { get; }

    /// <summary>Target automation id, or <c>null</c> when no control was located.</summary>
    public string? AutomationId { get; }

    /// <summary>Name of the failing operation.</summary>
    public string Operation { get; }

    /// <summary>
    /// Static because it runs inside the base constructor call, before this instance's properties
    /// are set.
    /// </summary>
    private static string BuildMessage(
        UiActionResult result,
        string? automationId,
        string operation,
        string? detail)
    {
        // Null and empty ids both print as '<focused>', while AutomationId keeps the raw value.
        var target = string.IsNullOrEmpty(automationId) ? "<focused>" : automationId;
        var suffix = string.IsNullOrEmpty(detail) ? string.Empty : " — " + detail;
        // Operation "Click", id "save" and detail "x" give "Click on 'save' failed: {result} —
        // x."; with no detail the message ends right after the result name.
        return $"{operation} on '{target}' failed: {result}{suffix}.";
    }
}
