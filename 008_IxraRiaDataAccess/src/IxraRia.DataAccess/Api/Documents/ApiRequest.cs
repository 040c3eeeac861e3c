/*
 * Base for read requests: turns an endpoint into a URL through the shared IApi, fetches it with or
 * without auth, and deserializes the JSON response body into the caller's type.
 */
using System.Threading.Tasks;
using IxraRia.DataAccess.Api.APIBase;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Api.Documents
{
    internal class ApiRequest
    {
        private readonly IApi _api;
        /// <summary>
        /// Set once at construction, so every Get from this instance uses the same auth mode.
        /// </summary>
        private readonly bool _authRequired;

        public ApiRequest(IApi api, bool authRequired = true)
        {
            _api = api;
            _authRequired = authRequired;
        }

        protected async Task<T> Get<T>(string endpoint)
        {
            string url = _api.GetUrl(endpoint);
            ApiResponse result = await _api.Get(url, _authRequired);
            return ApiSerializer.FromJson<T>(result.Response);
        }
    }
}
