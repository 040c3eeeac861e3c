/*
 * Creates a tax return for an account from one document through a single authenticated API call.
 * Of the response, it returns only the new tax return's id.
 */
using System.Threading.Tasks;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Clients
{
    internal class TaxReturnClient : ClientBase, ITaxReturnClient
    {
        public TaxReturnClient(
            IConnectionInfo connectionState,
            IApiCallWrapper apiCallWrapper)
            : base(connectionState, apiCallWrapper)
        { }

        public async Task<long> CreateTaxReturn(long accountId, long documentId)
        {
            var response = await ApiCallWrapper.ExecuteApiCall(
                x => x.CreateTaxReturn(accountId, documentId), authRequired: true);
            return response.TaxReturn.Id;
        }
    }
}
