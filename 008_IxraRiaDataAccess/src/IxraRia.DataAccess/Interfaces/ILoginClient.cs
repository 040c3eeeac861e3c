/*
 * Handles sign-in and session actions: logging in, requesting two-factor codes by SMS or email,
 * revoking the current or a given auth token, and reading the current license and actor.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.Login;

namespace IxraRia.DataAccess.Interfaces;

public interface ILoginClient
{
    Task<AuthenticationResult> LogIn(LoginArgs loginArgs);
    Task DeleteCurrentAuthToken();
    Task DeleteAuthToken(RevokeAuthTokenArgs args);
    Task<License> GetCurrentLicense();
    Task<CurrentActor> GetCurrentActor();
    Task<TwoFaCodeRequestResult> RequestSmsCode(LoginArgs loginArgs);
    Task<TwoFaCodeRequestResult> RequestEmailCode(LoginArgs loginArgs);
}
