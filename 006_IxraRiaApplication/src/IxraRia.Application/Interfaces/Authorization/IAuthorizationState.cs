using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// Represents a mutable authorization state container that can serve as a source of user information.
/// Used with component families to hold and propagate authorization state.
/// </summary>
public interface IAuthorizationState
    : IUserInfo
{
    /// <summary>
    /// Updates the stored authorization state with values from the provided user information.
    /// </summary>
    /// <param name="userInfo">New user information to apply.</param>
    void Update(IUserInfo userInfo);
}
