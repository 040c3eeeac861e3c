/*
 * Parses a rename reply and keeps only deleted_at, which is null when the key is absent or null.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Documents;

public class RenameDocumentResponse : BaseJsonServerObject<RenameDocumentResponse>
{
    [JsonProperty("deleted_at")]
    public DateTime? DeletedAt { get; init; }
}
