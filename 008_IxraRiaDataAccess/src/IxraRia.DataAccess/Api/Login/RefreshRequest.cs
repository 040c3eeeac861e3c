/*
 * Serializes an auth token id and a refresh token into the JSON body for renewing a session, after
 * passing refreshToken and authTokenId to the ThrowIfArgumentIs guard.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;
using IxraRia.Common.Extensions;

namespace IxraRia.DataAccess.Api.Login
{
    /// <summary>
    /// Same JSON shape as RefreshTokenRequest, but public, and it applies a guard before building
    /// the body.
    /// </summary>
    public class RefreshRequest
    {
        [JsonProperty("token_id")]
        public required string AuthTokenId { get; init; }

        [JsonProperty("refresh_token")]
        public required string RefreshToken { get; init; }

        public static string New(
            string authTokenId, 
            string refreshToken)
        {
            refreshToken.ThrowIfArgumentIs(authTokenId, nameof(refreshToken));

            RefreshRequest refreshRequest = new()
            {
                AuthTokenId = authTokenId,
                RefreshToken = refreshToken
            };

            return refreshRequest.ToJson();
        }
    }
}
