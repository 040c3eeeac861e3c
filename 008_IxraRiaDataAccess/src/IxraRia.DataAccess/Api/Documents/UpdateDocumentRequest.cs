/*
 * Updates a document with an authenticated PATCH on the v1 client document path. The body is Args
 * serialized as a "document" object, and the reply is parsed into a DocumentDtoV1 through the
 * inherited FromJson.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Api.Documents;

internal class UpdateDocumentRequest : BaseJsonServerObject<DocumentDtoV1>
{
    private readonly long account_id;
    private readonly long id;
    private readonly Args args;
    private readonly IApi api;

    public UpdateDocumentRequest(long accountId, long id, Args args, IApi api)
    {
        account_id = accountId;
        this.id = id;
        this.args = args;
        this.api = api;
    }

    public async Task<DocumentDtoV1> Run()
    {
        // This builds the same path as GetDocumentRequest, for example /v1/clients/12/documents/34
        // for accountId 12 and id 34.
        var url = api.BaseUrl + $"/v1/clients/{account_id}/documents/{id}";
        var result = await api.Patch(url, args.ToJson(), authRequired: true);
        return (DocumentDtoV1)FromJson(result.Response);
    }

    /// <summary>
    /// Args nests a SimpleDocument under the "document" key, and its ToJson produces the PATCH
    /// body.
    /// </summary>
    internal class Args : BaseJsonServerObject<CreateDocumentsRequest>
    {
        [JsonProperty("document")]
        public required SimpleDocument Document { get; init; }
    }
}
