/*
 * Strict JSON shape for a body of the form errors.general with message and reason. Every property
 * is marked Required.Always, so Newtonsoft.Json rejects a body that lacks any of them, or has one
 * set to null, instead of leaving it null.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.ErrorResponses;

public class GeneralErrorResponse : BaseJsonServerObject<GeneralErrorResponse> {
    [JsonProperty("errors", Required = Required.Always)]
    public required ErrorsData Errors { get; init; }

    public class ErrorsData {
        [JsonProperty("general", Required = Required.Always)]
        public required GeneralError General { get; init; }
    }

    public class GeneralError {
        [JsonProperty("message", Required = Required.Always)]
        public required string Message { get; init; }

        [JsonProperty("reason", Required = Required.Always)]
        public required string Reason { get; init; }
    }
}
