/*
 * Describes the JSON body for creating documents: a batch of document entries plus a flag for
 * notifying the client.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Documents
{
    public class CreateDocumentsRequest : BaseJsonServerObject<CreateDocumentsRequest>
    {
        /// <summary>
        /// The C# names below often differ from the JSON keys, and the JsonProperty key is what the
        /// server sees.
        /// </summary>
        [JsonProperty("documents")]
        public required List<RequestDocument> Documents { get; init; }

        [JsonProperty("notify_client")]
        public required bool NotifyClient { get; init; }

        public class RequestDocument
        {
            [JsonProperty("name")]
            public required string Name { get; init; }

            [JsonProperty("notes")]
            public string? Notes { get; set; }

            /// <summary>
            /// Kept as a string here, while DocumentConverters fills it from the numeric directory
            /// id with ToString.
            /// </summary>
            [JsonProperty("doc_dir_id")]
            public required string DocDirId { get; init; }

            /// <summary>
            /// Left null when the source DTO has no bill list; DocumentConverters copies the list
            /// into a new array.
            /// </summary>
            [JsonProperty("bill_ids")]
            public long[]? BillIds { get; set; }

            [JsonProperty("need_approval")]
            public bool NeedApproval { get; set; }

            /// <summary>
            /// Name, DocDirId and BlobSignedId are required, so an object initializer that omits
            /// any of them does not compile.
            /// </summary>
            [JsonProperty("blob_signed_id")]
            public required string BlobSignedId { get; init; }

            /// <summary>
            /// This property alone ignores nulls, so a null value drops the is_esigned key from the
            /// body instead of sending null.
            /// </summary>
            [JsonProperty("is_esigned", NullValueHandling = NullValueHandling.Ignore)]
            public bool? IsESigned { get; init; }

            [JsonProperty("lock_bill")]
            public bool LockBill { get; set; }

            /// <summary>
            /// Optional nested block; TaxpayerName and SignatureType are its only required members.
            /// </summary>
            [JsonProperty("signature_attributes")] 
            public SignatureAttributesDto? SignatureAttributes { get; init; }

            public class SignatureAttributesDto
            {
                /// <summary>
                /// Dates, names and SSNs are plain strings here, so this type does no formatting or
                /// validation.
                /// </summary>
                [JsonProperty("birthday_date")]
                public string? TaxpayerDob { get; init; }

                [JsonProperty("spouse_birthday_date")]
                public string? SpouseDob { get; init; }

                [JsonProperty("name")]
                public required string TaxpayerName { get; init; }

                [JsonProperty("spouse_name")]
                public string? SpouseName { get; init; }

                [JsonProperty("signature_type")]
                public required string SignatureType { get; init; }

                [JsonProperty("spouse_ssn")]
                public string? SpouseSsn { get; init; }

                [JsonProperty("ssn")]
                public string? TaxpayerSsn { get; init; }
            }
        }
    }
}
