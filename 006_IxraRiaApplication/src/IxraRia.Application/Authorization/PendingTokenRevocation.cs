using Newtonsoft.Json;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.Application.Authorization;

/// <summary>
/// The tokens of an ended session that still have to be revoked on the backend.
/// </summary>
public sealed class PendingTokenRevocation
{
    [JsonProperty("firm")] public required string FirmSubDomain { get; init; }
    [JsonProperty("host")] public required string FirmHost { get; init; }
    [JsonProperty("access_token")] public required string AccessToken { get; init; }
    [JsonProperty("auth_token_id")] public required string AuthTokenId { get; init; }
    [JsonProperty("refresh_token")] public required string RefreshToken { get; init; }

    internal static PendingTokenRevocation? FromSession(ApplicationContext.CurrentSession session)
    {
        if (session.AccessToken is null || session.AuthTokenId is null || session.RefreshToken is null)
        {
            return null;
        }

        return new PendingTokenRevocation
        {
            FirmSubDomain = session.Firm,
            FirmHost = session.Host,
            AccessToken = session.AccessToken,
            AuthTokenId = session.AuthTokenId,
            RefreshToken = session.RefreshToken,
        };
    }

    internal RevokeAuthTokenArgs ToArgs() => new(FirmSubDomain, FirmHost, AccessToken, AuthTokenId, RefreshToken);
}
