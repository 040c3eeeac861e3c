/*
 * Maps the reply to a tax-return create request, from which only the new tax return's numeric id
 * is read, taken from tax_return.id.
 */
using Newtonsoft.Json;
using IxraRia.Domain;

namespace IxraRia.DataAccess.Api.TaxReturns
{
    public class TaxReturnCreateResponse : APIBase.BaseJsonServerObject<TaxReturnCreateResponse>
    {
        [JsonProperty("tax_return")]
        public required TaxReturnObject TaxReturn { get; init; }
        

        #region Nested and Inner Classes Definitions

        public class TaxReturnObject
        {
            [JsonProperty("id")]
            public required long Id { get; init; }
        }

        #endregion
    }
}
