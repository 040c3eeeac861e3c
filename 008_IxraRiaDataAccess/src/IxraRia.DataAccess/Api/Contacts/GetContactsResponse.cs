using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Contacts;

/// <summary>The answer of <c>GET /v1/firm/contacts</c>; nothing reads its members.</summary>
internal class GetContactsResponse : BaseJsonServerObject<GetContactsResponse>
{
}
