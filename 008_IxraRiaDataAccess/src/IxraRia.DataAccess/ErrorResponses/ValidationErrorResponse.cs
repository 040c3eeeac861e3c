using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.ErrorResponses;

/// <summary>
/// Parses the server's validation-error envelope (<contract>validation_error</contract>
/// reason, <contract>errors.general</contract>+<contract>errors.validation</contract>).
/// <c>errors.validation</c> is a dictionary keyed by field name; each value is an
/// array of error messages.
/// </summary>
internal sealed class ValidationErrorResponse : BaseJsonServerObject<ValidationErrorResponse> {
    [JsonProperty("errors", Required = Required.Always)]
    public required ErrorsDto Errors { get; init; }

    public class ErrorsDto {
        [JsonProperty("general", Required = Required.Always)]
        public required GeneralErrorDto General { get; init; }

        /// <summary>
        /// Because this is Required.Always, a validation_error body without a validation object
        /// fails to deserialize. Every classifier built on this class then reports no match.
        /// </summary>
        [JsonProperty("validation", Required = Required.Always)]
        public required Dictionary<string, string[]> Validation { get; init; }
    }

    public class GeneralErrorDto {
        [JsonProperty("reason", Required = Required.Always)]
        public required string Reason { get; init; }

        /// <summary>
        /// Message is mandatory here, whereas ResponseGeneralError accepts it as missing.
        /// </summary>
        [JsonProperty("message", Required = Required.Always)]
        public required string Message { get; init; }
    }
}
