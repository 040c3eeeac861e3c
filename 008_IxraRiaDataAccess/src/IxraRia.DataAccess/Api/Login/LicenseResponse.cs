/*
 * Describes the firm's license data returned by the server. The trial fields feed
 * LoginDataConverters, and the subscription block may be absent.
 */
using System;
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;


namespace IxraRia.DataAccess.Api.Login
{
    public class LicenseResponse : BaseJsonServerObject<LicenseResponse>
    {
        /// <summary>
        /// The JSON key is "firm", but it holds the license details.
        /// </summary>
        [JsonProperty("firm")]
        public required LicenseDto License { get; init; }

        public class LicenseDto
        {
            [JsonProperty("trial_expires_at")]
            public DateTimeOffset TrialExpiresAt { get; init; }

            [JsonProperty("trial_type")]
            public string? TrialType { get; init; }

            [JsonProperty("subscription")]
            public Subscription? Subscription { get; init; }
        }

        /// <summary>
        /// When a subscription is present, all three of its fields must be set in any initializer.
        /// </summary>
        public class Subscription
        {
            [JsonProperty("status")]
            public required string Status { get; init; }

            [JsonProperty("type")]
            public required string Type { get; init; }
            
            [JsonProperty("expires_at")]
            public required DateTimeOffset ExpiresAt { get; init; }
        }
    }
}
