using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Directories;

public class GetDirectoriesResponse : BaseJsonServerObject<GetDirectoriesResponse>
{
    [JsonProperty("directories")]
    public List<DirectoryDto>? Directories { get; init; }

    [JsonProperty("meta")]
    public Meta? MetaInfo { get; init; }

    public class Meta
    {
        [JsonProperty("total_count")]
        public int TotalCount { get; init; }

        [JsonProperty("total_pages")]
        public int TotalPages { get; init; }

        [JsonProperty("current_page")]
        public int CurrentPage { get; init; }
    }
}
