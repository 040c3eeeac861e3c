using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Api.Directories;

/// <summary>
/// Moves documents and directories of an account into a directory, of the same or another account
/// (<c>POST /v1/clients/{account}/document_tree_nodes/move</c>).
/// </summary>
internal class MoveNodeRequest
{
    private readonly long _accountId;
    private readonly Args _args;
    private readonly IApi _api;

    public MoveNodeRequest(long accountId, Args args, IApi api)
    {
        _accountId = accountId;
        _args = args;
        _api = api;
    }

    public async Task<MoveNodeResponse?> Run()
    {
        var url = $"{_api.BaseUrl}/v1/clients/{_accountId}/document_tree_nodes/move";
        var result = await _api.Post(url, _args.ToJson(), authRequired: true);

        return MoveNodeResponse.FromJson(result.Response);
    }

    internal class Args : BaseJsonServerObject<Args>
    {
        [JsonProperty("document_ids")]
        public long[]? DocumentIds { get; init; }

        [JsonProperty("directory_ids")]
        public long[]? DirectoryIds { get; init; }

        /// <summary>The account moved to; none for the same account.</summary>
        [JsonProperty("target_client_id")]
        public long? TargetClientId { get; init; }

        [JsonProperty("target_directory_id")]
        public required long TargetDirectoryId { get; init; }
    }

    internal class MoveNodeResponse : BaseJsonServerObject<MoveNodeResponse>
    {
        [JsonProperty("status")]
        public string? Status { get; init; }

        [JsonProperty("moved_document_ids")]
        public long[]? MovedDocumentIds { get; init; }

        [JsonProperty("not_moved_document_ids")]
        public long[]? NotMovedDocumentIds { get; init; }
    }
}
