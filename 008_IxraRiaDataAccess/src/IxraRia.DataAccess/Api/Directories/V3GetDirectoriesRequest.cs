using IxraRia.DataAccess.Api.APIBase;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Api.Directories;

/// <summary>
/// One page of an account's directories under a parent, from the v3 directories API.
/// </summary>
internal class V3GetDirectoriesRequest
{
    private readonly IApi _api;
    private readonly Args _args;

    public V3GetDirectoriesRequest(IApi api, Args args)
    {
        _api = api;
        _args = args;
    }

    public async Task<GetDirectoriesResponse> Run()
    {
        var url = $"{_api.BaseUrl}/v3/firm/clients/{_args.AccountId}/directories?per={_args.PageSize}&page={_args.PageNum}" +
                  $"&q%5Bparent_id_eq%5D={_args.ParentId}&q%5Bs%5D%5B%5D=id+asc&includes%5B%5D=policy&includes%5B%5D=linked_with_organizers";
        var result = await _api.Get(url, authRequired: true);

        return BaseJsonServerObject<GetDirectoriesResponse>.FromJson(result.Response);
    }

    internal class Args
    {
        public required long AccountId { get; init; }

        public required long ParentId { get; init; }

        public int PageSize { get; init; } = 500;

        public int PageNum { get; init; } = 1;
    }
}
