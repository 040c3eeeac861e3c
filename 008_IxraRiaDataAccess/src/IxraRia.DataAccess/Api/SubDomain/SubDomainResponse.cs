/*
 * Maps a list of subdomains as returned by the server, each paired with the firm that owns it,
 * plus a meta block with a total count. The nested types are internal, so only this assembly can
 * build or read them.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.SubDomain
{
    class SubDomainResponse : APIBase.BaseJsonServerObject<SubDomainResponse>
    {
        [JsonProperty("subdomains")]
        public required SubdomainDto[] Subdomains { get; init; }

        /// <summary>
        /// TotalCount is read as sent and is not checked against Subdomains.Length.
        /// </summary>
        [JsonProperty("meta")]
        public required MetaDto Meta { get; init; }


        #region Nested and Inner Classes Definitions

        internal class SubdomainDto
        {
            [JsonProperty("value")]
            public required string Value { get; init; }

            [JsonProperty("firm")]
            public required FirmDto Firm { get; init; }
        }

        internal class FirmDto
        {
            /// <summary>
            /// Unlike the numeric firm id in CurrentActorResponse, this id is read as a string.
            /// </summary>
            [JsonProperty("id")]
            public required string Id { get; init; }

            [JsonProperty("name")]
            public required string Name { get; init; }

            [JsonProperty("subdomain")]
            public required string Subdomain { get; init; }

            /// <summary>
            /// AboutUs alone has a public setter, so it can be changed after the object is built;
            /// every other property here is init-only.
            /// </summary>
            [JsonProperty("about_us")]
            public string? AboutUs { get; set; }

            [JsonProperty("image_type_on_login")]
            public string? ImageTypeOnLogin { get; init; }

            [JsonProperty("logo_path")]
            public string? LogoPath { get; init; }

            [JsonProperty("logo_url")]
            public string? LogoUrl { get; init; }

            [JsonProperty("owner_photo_path")]
            public string? OwnerPhotoPath { get; init; }

            [JsonProperty("website_url")]
            public string? WebsiteUrl { get; init; }

            [JsonProperty("facebook_url")]
            public string? FacebookUrl { get; init; }

            [JsonProperty("linkedin_url")]
            public string? LinkedinUrl { get; init; }

            [JsonProperty("instagram_url")]
            public string? InstagramUrl { get; init; }

            [JsonProperty("twitter_url")]
            public string? TwitterUrl { get; init; }
        }

        internal class MetaDto
        {
            [JsonProperty("total_count")]
            public required int TotalCount { get; init; }
        }

        #endregion
    }
}
