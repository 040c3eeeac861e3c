/*
 * Maps the JSON returned when a blob is fetched: one blob object whose status and three paths are
 * all optional strings.
 */
using Newtonsoft.Json;
using IxraRia.Domain;

namespace IxraRia.DataAccess.Api
{
    class GetBlobResponseV3 : APIBase.BaseJsonServerObject<GetBlobResponseV3>
    {
        /// <summary>
        /// Required.Always makes Newtonsoft throw if "blob" is missing or null; the required
        /// keyword only binds C# object initializers.
        /// </summary>
        [JsonProperty("blob", Required = Required.Always)]
        public required TBlob Blob { get; init; }


        #region Nested and Inner Classes Definitions

        public record TBlob
        {
            [JsonProperty("status")]
            public string? Status { get; init; }

            [JsonProperty("blob_path")]
            public string? BlobPath { get; init; }

            [JsonProperty("download_path")]
            public string? DownloadPath { get; init; }

            [JsonProperty("preview_path")]
            public string? PreviewPath { get; init; }
        }

        #endregion
    }
}
