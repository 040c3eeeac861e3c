using IxraRia.Application.Interfaces;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Authorization;

/// <summary>
/// The signed-in user as of the last login: a copy that stays stable while the login service moves on.
/// </summary>
internal sealed class AuthorizationState : IAuthorizationState
{
    private readonly object _stateLock = new();
    private Snapshot _snapshot = new(null, null, null, null, null, false);

    public string Firm => _snapshot.Firm;
    public long? FirmId => _snapshot.FirmId;
    public string Login => _snapshot.Login;
    public string Domain => _snapshot.Domain;
    public long? UserId => _snapshot.UserId;
    public bool IsLoggedIn => _snapshot.IsLoggedIn;

    public void Update(IUserInfo userInfo)
    {
        ArgumentNullException.ThrowIfNull(userInfo);

        lock (_stateLock)
        {
            _snapshot = new Snapshot(userInfo.Firm, userInfo.FirmId, userInfo.Login, userInfo.Domain, userInfo.UserId,
                userInfo.IsLoggedIn);
        }
    }

    private sealed record Snapshot(string Firm, long? FirmId, string Login, string Domain, long? UserId, bool IsLoggedIn);
}
