/*
 * Checks that the server responds by sending a GET to the API base URL's /ping path with
 * authRequired false.
 */
using System.Threading.Tasks;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Clients
{
    internal class PingServiceClient : ClientBase,  IPingServiceClient
    {
        public PingServiceClient(IConnectionInfo connectionState, IApiCallWrapper apiCallWrapper)
            : base(connectionState, apiCallWrapper)
        { }

        public async Task Ping()
        {
            var apiResponse = await ApiCallWrapper.ExecuteApiCall(api => api.Get($"{api.BaseUrl}/ping"), authRequired: false);
            apiResponse.EnsureSuccessStatusCode();

            // The body must be exactly the JSON string "pong", quotes included. Any other body
            // throws ServerRequestException, even when the status check has passed.
            if (apiResponse.Response != "\"pong\"")
            {
                throw new ServerRequestException($"Unexpected server response '{apiResponse.Response}'.", null);
            }
        }
    }
}
