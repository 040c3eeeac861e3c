/*
 * Maps the server's description of the signed-in actor: its numeric id and type, an optional
 * display name, the firm it belongs to with that firm's owner, and optional user and permission
 * blocks.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.Login
{
    public class CurrentActorResponse : APIBase.BaseJsonServerObject<CurrentActorResponse>
    {
        /// <summary>
        /// Null when the response has no policy, so a missing policy stays distinct from one whose
        /// flags are false.
        /// </summary>
        [JsonProperty("policy")] public PolicyDto? Policy { get; init; }

        [JsonProperty("actor_id")]
        public required long Id { get; init; }

        [JsonProperty("actor_type")]
        public required string ActorType { get; init; }

        [JsonProperty("full_name")]
        public string? FullName { get; init; }

        [JsonProperty("firm")]
        public required FirmDto Firm { get; init; }

        [JsonProperty("user")]
        public UserDto? User { get; init; }

        public class FirmDto
        {
            [JsonProperty("id")] public long Id { get; init; }
            [JsonProperty("is_stripe_connected")] public bool IsStripeConnected { get; init; }
            [JsonProperty("payments_provider")] public string? PaymentsProvider { get; init; }
            [JsonProperty("owner")] public required OwnerDto Owner { get; init; }
        }

        public class OwnerDto
        {
            [JsonProperty("full_name")]
            public required string FullName { get; init; }
        }

        public class UserDto
        {
            [JsonProperty("id")] public long Id { get; init; }
        }

        public class PolicyDto
        {
            /// <summary>
            /// Either flag reads false when its key is absent, since bool defaults to false.
            /// </summary>
            [JsonProperty("can_create_document")] public bool CanCreateDocument { get; init; }
            [JsonProperty("can_create_directory")] public bool CanCreateDirectory { get; init; }
        }
    }
}
