using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Directories;

public class CreateDirectoryResponse : BaseJsonServerObject<CreateDirectoryResponse>
{
    /// <summary>The directory created.</summary>
    [JsonProperty("associated_object")]
    public DirectoryDto? AssociatedObject { get; init; }
}
