/*
 * Body for requesting a two-factor code: the firm id is required, and the Google token, email and
 * password are optional, matching the two credential sets of LoginRequest.New.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;


namespace IxraRia.DataAccess.Api.Login
{
    internal class TwoFaCodeRequest : BaseJsonServerObject<TwoFaCodeRequest>
    {
        [JsonProperty("firm_id")]
        public required string FirmId { get; init; }

        [JsonProperty("google_id_token")]
        public string? GoogleIdToken { get; init; }

        [JsonProperty("email")]
        public string? Email { get; init; }

        [JsonProperty("password")]
        public string? Password { get; init; }
    }
}
