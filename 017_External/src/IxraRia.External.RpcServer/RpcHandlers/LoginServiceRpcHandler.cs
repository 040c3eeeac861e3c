/*
 * Takes a login through its possible stages for RPC callers: password login, then firm selection
 * when the app state asks for a firm name, then an authenticator-app code when a second factor is
 * required. After each step it reads the app state controller's current auth info to choose the
 * next one. It reports success only when the final state no longer requires a second factor.
 */
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Interfaces;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.External.RpcServer.RpcHandlers;

public class LoginServiceRpcHandler: IRpcHandler
{
    /// <summary>
    /// 120 minutes expressed in seconds, which is 7200.
    /// </summary>
    private static readonly int SessionDuration = (int)TimeSpan.FromMinutes(120).TotalSeconds;

    private readonly ILoginService _loginService;
    private readonly IFirmInfoService _firmInfoService;
    private readonly IAppStateController _appStateController;

    public LoginServiceRpcHandler(
        ILoginService loginService,
        IFirmInfoService firmInfoService,
        IAppStateController appStateController)
    {
        _loginService = loginService;
        _firmInfoService = firmInfoService;
        _appStateController = appStateController;
    }
    
    public async Task<bool> Login(string? userName, string? password, string? totpCode, string? firmName)
    {
        var loginArgs = new LoginArgs(userName!, password!, SessionDuration, null!);
        var loginSucceed = await _loginService.LogIn(loginArgs).ConfigureAwait(false);

        // LogIn answers true as well when it stops at the second factor; that one goes on below.
        if (loginSucceed && _appStateController.CurrentState.AuthInfo is not TwoFaRequiredAuthInfo)
            return loginSucceed;

        // The firm step runs only when the state asks for a firm name and the caller supplied one;
        // a name with no exact, case-sensitive match in PossibleFirms skips it.
        if (_appStateController.CurrentState.AuthInfo is LoggedOutAuthInfo { Status: LoggedOutStatus.FirmNameRequired } && !string.IsNullOrEmpty(firmName))
        {
            var firm = _firmInfoService.PossibleFirms?.FirstOrDefault(x => x.Name == firmName);
            if (firm is not null)
            {
                loginSucceed = await _loginService.ContinueLoginWithFirmId(firm.Id).ConfigureAwait(false);
            }
        }
        
        // This check comes after the firm step, so a firm login that then demands a second factor
        // continues here.
        if (_appStateController.CurrentState.AuthInfo is TwoFaRequiredAuthInfo twoFaInfo)
        {
            // Only app-type codes are handled; for any other type, or with no code, the state
            // stays TwoFaRequired and the method returns false.
            if (twoFaInfo.TwoFaType == TwoFaType.App && !string.IsNullOrEmpty(totpCode))
            {
                loginSucceed = await _loginService.ContinueLoginWith2FaCode(new TwoFaCode(totpCode, TwoFaCodeType.App)).ConfigureAwait(false);
            }
        }

        // For example, LogIn returns true with the state still TwoFaRequired and no code was
        // given, so the result is false.
        return loginSucceed && _appStateController.CurrentState.AuthInfo is not TwoFaRequiredAuthInfo;
    }

    public Task Logout()
    {
        return _loginService.LogOut();
    }
}
