/*
 * JSON shape for an error body that lists candidate firms, each with an id and a name, next to a
 * general message and reason.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.ErrorResponses;

public class MultipleFirmsError : BaseJsonServerObject<MultipleFirmsError> {
    /// <summary>
    /// Read from the singular "error" key, unlike the "errors" key that GeneralErrorResponse
    /// expects.
    /// </summary>
    [JsonProperty("error")]
    public required Error Errors { get; init; }

    /// <summary>
    /// Null when the body has no "firms" array.
    /// </summary>
    [JsonProperty("firms")]
    public List<Firm>? Firms { get; init; }

    public class Firm {
        [JsonProperty("id")]
        public required long Id { get; init; }

        [JsonProperty("name")]
        public required string Name { get; init; }
    }

    public class Error {
        [JsonProperty("general")]
        public required GeneralErrors General { get; init; }
    }

    public class GeneralErrors {
        [JsonProperty("message")]
        public required string Message { get; init; }

        [JsonProperty("reason")]
        public required string Reason { get; init; }
    }
}
