/*
 * Immutable outcome of a specification check: a success flag with its negation and a message.
 * Failure messages are built by formatting a template with arguments.
 */
using IxraRia.Common.Extensions;

namespace IxraRia.Core.Domain.Specifications.Base;

public class SpecificationResult
{
    /// <summary>
    /// Failed is always the negation of success.
    /// </summary>
    public SpecificationResult(bool success, string message)
    {
        Success = success;
        Failed = !success;
        Message = message;
    }

    public bool Success { get; }
    public bool Failed { get; }
    public string Message { get; }

    /// <summary>
    /// A successful result carries an empty message.
    /// </summary>
    public static SpecificationResult Ok() => new(true, string.Empty);

    public static SpecificationResult Fail(string message, params object[] args) => new(false, message.FormatWith(args));

    /// <summary>
    /// Example: a failure with message "X" prints "Failed X", and Ok() prints "Success " with a
    /// trailing space.
    /// </summary>
    public override string ToString() => Success ? $"Success {Message}" : $"Failed {Message}";
}
