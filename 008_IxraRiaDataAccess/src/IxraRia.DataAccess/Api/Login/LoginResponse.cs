/*
 * Describes the successful login response: the session host, access and refresh tokens, and an
 * authentication token block with the user and firm nested inside it.
 * LoginDataConverters.ConvertLoginResponse reads this tree and flattens it into an
 * AuthenticationResult.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Login
{
    public class LoginResponse : BaseJsonServerObject<LoginResponse>
    {
        [JsonProperty("host")]
        public required string Host { get; init; }

        [JsonProperty("access_token")]
        public required string AccessToken { get; init; }

        [JsonProperty("refresh_token")]
        public required string RefreshToken { get; init; }

        [JsonProperty("authentication_token")]
        public required AuthenticationTokenDto AuthenticationToken { get; init; }

        /// <summary>
        /// ExpiresAt arrives and stays a string here; this type does not parse it.
        /// </summary>
        public class AuthenticationTokenDto
        {
            [JsonProperty("expires_at")]
            public required string ExpiresAt { get; init; }

            [JsonProperty("id")]
            public required string Id { get; init; }

            [JsonProperty("user")]
            public required UserLoginInfo User { get; init; }
        }

        /// <summary>
        /// ConvertLoginResponse reads only Id, Email, ActorType and Firm from here. The avatar,
        /// phone and timestamp fields are optional strings or numbers.
        /// </summary>
        public class UserLoginInfo
        {
            /// <summary>
            /// Required like Id, but the converters shown do not read it.
            /// </summary>
            [JsonProperty("actor_id")]
            public required long ActorId { get; init;} 

            [JsonProperty("actor_type")]
            public required string ActorType { get; init; }

            [JsonProperty("avatar_content_type")]
            public string? AvatarContentType { get; init; }

            [JsonProperty("avatar_file_name")]
            public string? AvatarFileName { get; init; }

            [JsonProperty("avatar_file_size")]
            public long? AvatarFileSize { get; init; }

            [JsonProperty("avatar_updated_at")]
            public string? AvatarUpdatedAt { get; init; }

            [JsonProperty("created_at")]
            public string? CreatedAt { get; init; }

            [JsonProperty("deactivated_at")]
            public string? DeactivatedAt { get; init; }

            [JsonProperty("email")]
            public required string Email { get; init; }

            [JsonProperty("id")]
            public required long Id { get; init; }

            [JsonProperty("phone_number")]
            public string? PhoneNumber { get; init; }

            [JsonProperty("updated_at")]
            public string? UpdatedAt { get; init; }

            [JsonProperty("firm")]
            public required UserFirm Firm { get; init; }
        }

        /// <summary>
        /// SubDomain and Id become FirmDomain and FirmId on the logged-in profile.
        /// </summary>
        public class UserFirm
        {
            [JsonProperty("subdomain")]
            public required string SubDomain { get; init; }

            [JsonProperty("id")]
            public required long Id { get; init; }

            [JsonProperty("name")]
            public required string Name { get; init; }
        }
    }
}
