/*
 * Maps the server reply that carries a single one-time token string under one_time_token.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.OpenInWeb
{
    class PostOneTimeTokensResponse : APIBase.BaseJsonServerObject<PostOneTimeTokensResponse>
    {
        [JsonProperty("one_time_token")]
        public required string OneTimeToken { get; init; }
    }
}
