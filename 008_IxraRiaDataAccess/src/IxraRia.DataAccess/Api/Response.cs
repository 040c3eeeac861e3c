/*
 * Maps a JSON response holding one blob with its signed id, creation time, size in bytes and
 * optional metadata flag for electronic signing.
 */
using Newtonsoft.Json;
using System;
using IxraRia.Domain;

namespace IxraRia.DataAccess.Api
{
    class Response : APIBase.BaseJsonServerObject<Response>
    {
        [JsonProperty("blob")]
        public required TBlob Blob { get; init; }


        #region Nested and Inner Classes Definitions

        public record TBlob
        {
            [JsonProperty("signed_id")]
            public required string SignedId { get; init; }

            /// <summary>
            /// An absent created_at yields default(DateTime), not null.
            /// </summary>
            [JsonProperty("created_at")]
            public DateTime CreatedAt { get; init; }

            [JsonProperty("byte_size")]
            public long ByteSize { get; init; }

            [JsonProperty("metadata")]
            public TBlobMetadata? Metadata { get; init; }
        }

        public record TBlobMetadata
        {
            /// <summary>
            /// Nullable so a missing flag stays distinct from an explicit false.
            /// </summary>
            [JsonProperty("is_esigned")]
            public bool? IsESigned { get; init; }
        }

        #endregion
    }
}
