/*
 * Describes the JSON body returned when a blob record is created: a blob with its signed id,
 * status, optional path and the direct-upload target, read through Newtonsoft's property-name
 * mapping.
 */
using Newtonsoft.Json;
using IxraRia.Domain;

namespace IxraRia.DataAccess.Api
{
    class CreateBlobResponseV3 : APIBase.BaseJsonServerObject<CreateBlobResponseV3>
    {
        [JsonProperty("blob")]
        public required TBlob Blob { get; init; }


        #region Nested and Inner Classes Definitions

        public record TBlob
        {
            [JsonProperty("signed_id")]
            public required string SignedId { get; init; }

            [JsonProperty("status")]
            public required string Status { get; init; }
            
            [JsonProperty("blob_path")]
            public string? BlobPath { get; init; }

            [JsonProperty("direct_upload")]
            public required TDirectUpload DirectUpload { get; init; }
        }

        /// <summary>
        /// Headers arrives as a single string, not a map, so any splitting into separate headers
        /// happens outside this type.
        /// </summary>
        public record TDirectUpload
        {
            [JsonProperty("url")]
            public required string Url { get; init; }

            [JsonProperty("headers")]
            public required string Headers { get; init; }
        }

        #endregion
    }
}
