/*
 * Maps the feature-flag list returned by the server: each entry names a flag, says whether it is
 * on, and may carry a reason with an optional message explaining why it is unavailable.
 */
using Newtonsoft.Json;
using IxraRia.Domain;

namespace IxraRia.DataAccess.Api
{
    public class FeatureFlagsResponse : APIBase.BaseJsonServerObject<FeatureFlagsResponse>
    {
        [JsonProperty("feature_flags")]
        public required FeatureFlagObject[] FeatureFlags { get; set; }
        
        
        #region Nested and Inner Classes Definitions

        public class FeatureFlagObject
        {
            [JsonProperty("name")]
            public required string Name { get; set; }
            
            [JsonProperty("enabled")]
            public required bool Enabled { get; set; }
            
            /// <summary>
            /// Null when the JSON omits the field or sends null; Enabled is a separate field and is
            /// read on its own.
            /// </summary>
            [JsonProperty("unavailability_reason")]
            public UnavailabilityReason? UnavailabilityReason { get; set; }
        }

        public class UnavailabilityReason
        {
            [JsonProperty("name")]
            public required string Name { get; set; }
            
            [JsonProperty("message")]
            public string? Message { get; set; }
        }

        #endregion
    }
}
