/*
 * Builds the request body for creating a tax return, nesting a client id and document id under
 * tax_return.
 */
using Newtonsoft.Json;
using IxraRia.Domain;

namespace IxraRia.DataAccess.Api.TaxReturns
{
    public class TaxReturnCreateRequest : APIBase.BaseJsonServerObject<TaxReturnCreateRequest>
    {
        [JsonProperty("tax_return")]
        public required TaxReturnObject TaxReturn { get; init; }


        #region Nested and Inner Classes Definitions

        public class TaxReturnObject
        {
            /// <summary>
            /// AccountId is written under the JSON name client_id.
            /// </summary>
            [JsonProperty("client_id")]
            public required long AccountId { get; init; }

            [JsonProperty("document_id")]
            public required long DocumentId { get; init; }
        }

        #endregion
    }
}
