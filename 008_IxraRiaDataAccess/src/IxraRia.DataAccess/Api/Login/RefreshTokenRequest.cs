/*
 * Serializes an auth token id and a refresh token into the JSON body for a token refresh.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Login
{
    internal class RefreshTokenRequest
    {
        [JsonProperty("token_id")]
        public required string AuthTokenId { get; init; }

        [JsonProperty("refresh_token")]
        public required string RefreshToken { get; init; }

        /// <summary>
        /// Unlike RefreshRequest.New, this applies no guard to its arguments before serializing.
        /// </summary>
        public static string New(
            string authTokenId,
            string refreshToken)
        {
            RefreshTokenRequest refreshTokenRequest = new()
            {
                AuthTokenId = authTokenId,
                RefreshToken = refreshToken
            };

            return refreshTokenRequest.ToJson();
        }
    }
}
