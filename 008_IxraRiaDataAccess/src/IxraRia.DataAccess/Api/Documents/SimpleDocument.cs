/*
 * Carries the writable document fields sent in the UpdateDocumentRequest body. Description
 * serializes under the key "notes", and DocDirId is sent as a string.
 */
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Documents;

using Newtonsoft.Json;

internal class SimpleDocument : BaseJsonServerObject<GetDocumentsItem>
{
    [JsonProperty("name")]
    public string Name { get; init; }
    [JsonProperty("blob_signed_id")]
    public string BlobSignedId { get; init; }
    [JsonProperty("doc_dir_id")]
    public string DocDirId { get; init; }
    [JsonProperty("notes")]
    public string Description { get; init; }
}
