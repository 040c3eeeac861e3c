/*
 * Builds the JSON login body wrapped under a "user" key. One factory covers email and password
 * sign-in and another covers Google token sign-in. Each sets only its own fields on the shared
 * UserRequestData and returns the serialized string, not the object.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;


namespace IxraRia.DataAccess.Api.Login
{
    internal class LoginRequest : BaseJsonServerObject<LoginRequest>
    {
        [JsonProperty("user")]
        public required UserRequestData User { get; init; }

        /// <summary>
        /// Password sign-in. It is the only overload that sets Email, Password and SessionDuration.
        /// </summary>
        internal static string New(
            string user,
            string password,
            int sessionDuration,
            string twoFaCode,
            string firmId,
            string twoFaType,
            string fingerprint)
        {   
            var loginRequest = new LoginRequest()
            {
                User = new UserRequestData()
                {
                    Email = user,
                    Password = password,
                    SessionDuration = sessionDuration,
                    TwoFaCode = twoFaCode,
                    TwoFaType = twoFaType,
                    FirmId = firmId,
                    Fingerprint = fingerprint,
                }
            };

            return loginRequest.ToJson();
        }

        /// <summary>
        /// Google sign-in. Its argument order differs from the other overload: firmId comes before
        /// twoFaCode here. Email, Password and SessionDuration stay null.
        /// </summary>
        internal static string New(
            string googleIdToken,
            string firmId,
            string twoFaCode,
            string twoFaType,
            string fingerprint)
        {
            var loginRequest = new LoginRequest()
            {
                User = new UserRequestData()
                {
                    GoogleIdToken = googleIdToken,
                    FirmId = firmId,
                    TwoFaCode = twoFaCode,
                    TwoFaType = twoFaType,
                    Fingerprint = fingerprint,
                }
            };

            return loginRequest.ToJson();
        }

        /// <summary>
        /// Every member is nullable, so one shape can serve both sign-in modes.
        /// </summary>
        public class UserRequestData
        {
            [JsonProperty("email")]
            public string? Email { get; init; }

            [JsonProperty("password")]
            public string? Password { get; init; }

            [JsonProperty("session_duration")]
            public int? SessionDuration { get; init; }

            /// <summary>
            /// Sent under the JSON key "code".
            /// </summary>
            [JsonProperty("code")]
            public string? TwoFaCode { get; init; }

            [JsonProperty("firm_id")]
            public string? FirmId { get; init; }

            [JsonProperty("google_id_token")]
            public string? GoogleIdToken { get; init; }

            [JsonProperty("twofa_type")]
            public string? TwoFaType { get; init; }

            [JsonProperty("fingerprint")]
            public string? Fingerprint { get; init; }
        }
    }
}
