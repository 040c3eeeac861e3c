/*
 * Fetches one document with an authenticated GET on the v1 client document path. It then parses
 * the reply into Response, whose "document" key must be present.
 */
using Newtonsoft.Json;

using IxraRia.DataAccess.Interfaces;


namespace IxraRia.DataAccess.Api.Documents;

internal class GetDocumentRequest
{
    private readonly long account_id;
    private readonly long id;
    private readonly IApi api;

    public GetDocumentRequest(long accountId, long id, IApi api)
    {
        account_id = accountId;
        this.id = id;
        this.api = api;
    }

    /// <summary>
    /// For accountId 12 and id 34, this formats to /v1/clients/12/documents/34, which is appended
    /// to api.BaseUrl.
    /// </summary>
    private static string Path => "/v1/clients/{0}/documents/{1}";
    public async Task<Response> Run()
    {
        var url = api.BaseUrl + string.Format(Path, account_id, id);
        var result = await api.Get(url, authRequired: true);
        return (Response)Response.FromJson(result.Response);
    }

    internal class Response : APIBase.BaseJsonServerObject<Response>
    {
        /// <summary>
        /// Required.Always makes parsing throw if the document key is absent or null, so Document
        /// is never null after a successful Run.
        /// </summary>
        [JsonProperty("document", Required = Required.Always)]
        public DocumentDtoV1? Document { get; set; } = null;
    }
}
