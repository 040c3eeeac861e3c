namespace IxraRia.UiAutomation;

/// <summary>
/// Outcome of a synchronous UI automation operation.
/// </summary>
/// <param name="Outcome">Classified outcome.</param>
/// <param name="Value">The produced value; meaningful only when <see cref="IsOk"/>.</param>
/// <param name="Detail">Optional short diagnostic, typically carrying the failing
/// automation id.</param>
public readonly record struct Result<T>(UiActionResult Outcome, T? Value, string? Detail = null)
{
    /// <summary>True when <see cref="Outcome"/> is Ok.</summary>
    public bool IsOk => Outcome == UiActionResult.Ok;

    /// <summary>An Ok result carrying <paramref name="value"/>.</summary>
    public static Result<T> Ok(T value, string? detail = null)
        => new(UiActionResult.Ok, value, detail);

    /// <summary>A failure result with no value.</summary>
    public static Result<T> Fail(UiActionResult outcome, string? detail = null)
        => new(outcome, default, detail);
}

/// <summary>
/// Outcome of a synchronous UI automation operation with no produced value.
/// </summary>
public readonly record struct Result(UiActionResult Outcome, string? Detail = null)
{
    /// <summary>The shared Ok result.</summary>
    public static Result Ok { get; } = new(UiActionResult.Ok);

    /// <summary>True when <see cref="Outcome"/> is Ok.</summary>
    public bool IsOk => Outcome == UiActionResult.Ok;

    /// <summary>A failure result.</summary>
    public static Result Fail(UiActionResult outcome, string? detail = null)
        => new(outcome, detail);
}
