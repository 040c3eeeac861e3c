using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.ErrorResponses.BaseData;

/// <summary>
/// Error body shared by the unauthorized envelopes. TGeneralError decides whether general.message
/// is read as one string or as an array of strings.
/// </summary>
internal class ResponseError<TGeneralError> where TGeneralError : ResponseGeneralErrorAbstract {
    /// <summary>
    /// The C# required modifier only binds object initializers, and the attribute sets no Required
    /// level, so GetAllGeneralErrorMessages still checks for null.
    /// </summary>
    [JsonProperty("general")]
    public required TGeneralError General { get; init; }

    /// <summary>
    /// Per-field validation errors (present on validation_error responses).
    /// Keys are API field names, values are the error messages for that field.
    /// </summary>
    [JsonProperty("validation")]
    public Dictionary<string, string[]>? Validation { get; init; }

    /// <summary>
    /// Every validation error message, flattened to "field: message" strings.
    /// Empty when the response carried no per-field validation errors.
    /// </summary>
    internal IEnumerable<string> GetValidationErrors() =>
        Validation?.Select(v => $"{v.Key}: {string.Join(", ", v.Value)}")
        ?? Enumerable.Empty<string>();

    /// <summary>
    /// The general error's message(s), empty when the response carried none.
    /// </summary>
    internal string[] GetAllGeneralErrorMessages() => General?.GetAllErrorMessages() ?? [];
}
