/*
 * Asks the server, through the shared API call wrapper with authRequired true, for a
 * pre-authenticated URL for the given web action. It returns that Uri as received, with no further
 * processing.
 */
using System;
using System.Threading.Tasks;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.WebActions;

namespace IxraRia.DataAccess.Clients
{
    internal class OpenInWebClient : ClientBase, IOpenInWebClient
    {
        internal OpenInWebClient(IConnectionInfo connectionState, IApiCallWrapper apiCallWrapper)
            : base(connectionState, apiCallWrapper)
        { }

        public Task<Uri> GenerateWebActionUrl(IWebAction webAction)
        {
            return ApiCallWrapper.ExecuteApiCall(x => x.GetPreAuthenticatedWebActionUrl(webAction), authRequired: true);
        }
    }
}
