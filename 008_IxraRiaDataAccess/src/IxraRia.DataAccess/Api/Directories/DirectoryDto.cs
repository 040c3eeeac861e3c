using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.Directories;

/// <summary>
/// A directory as the v3 directories API answers it (with <c>includes[]=policy</c> and <c>linked_with_organizers</c>).
/// </summary>
public class DirectoryDto : IClientAccessInfo
{
    [JsonProperty("id")]
    public required long Id { get; init; }

    [JsonProperty("parent_id")]
    public long? ParentId { get; init; }

    [JsonProperty("client_id")]
    public long AccountId { get; init; }

    [JsonProperty("name")]
    public required string Name { get; init; }

    /// <summary><c>silos_root</c>, <c>client_default</c> or none.</summary>
    [JsonProperty("kind")]
    public string? Kind { get; init; }

    /// <summary><c>forbidden</c>, <c>read_write</c> or <c>read</c>.</summary>
    [JsonProperty("client_access_right")]
    public string? ClientAccessRight { get; init; }

    [JsonProperty("is_sealed")]
    public bool IsSealed { get; init; }

    [JsonProperty("directories_count")]
    public int DirectoriesCount { get; init; }

    [JsonProperty("documents_count")]
    public int DocumentsCount { get; init; }

    [JsonProperty("path_ids")]
    public long[]? PathIds { get; init; }

    [JsonProperty("policy")]
    public DirectoryPolicyDto? Policy { get; init; }

    [JsonProperty("linked_with_organizers")]
    public bool? LinkedWithOrganizers { get; init; }

    public bool IsClientHasNoAccess => ClientAccessRight == IxraRia.DataAccess.ClientAccessRight.Forbidden;

    public bool IsClientHasReadWriteAccess => ClientAccessRight == IxraRia.DataAccess.ClientAccessRight.ReadWrite;

    public bool IsClientHasReadAccess => ClientAccessRight == IxraRia.DataAccess.ClientAccessRight.Read;

    public class DirectoryPolicyDto
    {
        [JsonProperty("can_create")]
        public bool CanCreate { get; init; }

        [JsonProperty("can_update")]
        public bool CanUpdate { get; init; }

        [JsonProperty("can_destroy")]
        public bool CanDestroy { get; init; }

        [JsonProperty("can_move")]
        public bool CanMove { get; init; }

        [JsonProperty("can_create_file_request")]
        public bool CanCreateFileRequest { get; init; }

        [JsonProperty("can_duplicate")]
        public bool CanDuplicate { get; init; }

        [JsonProperty("can_edit_user_access")]
        public bool CanEditUserAccess { get; init; }
    }
}
