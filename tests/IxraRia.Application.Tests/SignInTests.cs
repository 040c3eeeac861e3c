using System.Net;
using System.Net.Http.Headers;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.RemoteConfig;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using static IxraRia.Application.Tests.ApplicationFixture;
using static IxraRia.Configuration.ApplicationInfo;

namespace IxraRia.Application.Tests;

[Collection(ApplicationCollection.Name)]
public class SignInTests(ApplicationFixture fixture) : IAsyncLifetime
{
    public Task InitializeAsync() => SignOutAsync();

    public Task DisposeAsync() => SignOutAsync();

    [Fact]
    public async Task Starts_signed_out_with_the_countries_and_the_remote_configuration_loaded()
    {
        var cache = new AppRemoteConfigCache(IxraRiaData.RemoteConfigCachePath);
        await Until(() => cache.ReadOrNull() != null);

        Assert.Equal(AuthState.LoggedOut, State.AuthInfo.State);
        Assert.Equal(AppLifecycleState.Running, State.Lifecycle);
        Assert.Contains((AuthState.LoggedOut, AppLifecycleState.StartingUp), fixture.Transitions);
        Assert.Equal(6, Get<ICountryService>().Countries.Length);
        Assert.Equal("US", Get<ICountryService>().CurrentCountryCode);
    }

    [Fact]
    public async Task Signs_in_with_a_password_and_signs_out_revoking_the_token()
    {
        var login = Get<ILoginService>();
        var signedInAt = fixture.Transitions.Count;

        Assert.True(await login.LogIn(new LoginArgs(Email, Password, 3600, null!)));
        var features = Get<IApplicationFeatureService>();
        await features.EnsureInitialized();
        var accessToken = Get<ISessionManagementService>().GetAuthorizationInfo()!.AccessToken.Token;

        Assert.Equal(AuthState.LoggedIn, State.AuthInfo.State);
        Assert.Equal(101, ((IUserInfo)login).FirmId);
        Assert.True(features.IsFeatureEnabled(ApplicationFeatures.TaxReturnDelivery));
        Assert.Contains(fixture.Analytics.Events, e => e.EventName == "login" && (bool)e.Parameters["is_success"]!);

        await login.LogOut();

        Assert.Equal(AuthState.LoggedOut, State.AuthInfo.State);
        Assert.Equal([AuthState.LoggedIn, AuthState.LoggedOut],
            fixture.Transitions.Skip(signedInAt).Select(t => t.Auth).Distinct());
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(fixture.Server.BaseUri, "api/v1/current_actor"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        Assert.Equal(HttpStatusCode.Unauthorized, (await fixture.Http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task A_wrong_password_is_refused_with_the_invalid_credentials_error()
    {
        var login = Get<ILoginService>();
        var errors = new List<LoginErrors>();
        login.ErrorOccurred += (error, _) => errors.Add(error);

        Assert.False(await login.LogIn(new LoginArgs(Email, "wrong password", 3600, null!)));

        Assert.Equal([LoginErrors.InvalidCredentials], errors);
        await Until(() => State.AuthInfo.ErrorInfo?.ErrorCode == AuthErrorCode.InvalidCredentials);
        Assert.Equal(AuthState.LoggedOut, State.AuthInfo.State);
    }

    [Fact]
    public async Task A_client_of_the_firm_is_refused_and_keeps_no_session()
    {
        var login = Get<ILoginService>();
        var errors = new List<LoginErrors>();
        login.ErrorOccurred += (error, _) => errors.Add(error);

        Assert.False(await login.LogIn(new LoginArgs("erin@harbor.example", "Client-2024!", 3600, null!)));

        Assert.Equal([LoginErrors.ManagerAccountExpected], errors);
        Assert.Null(Get<ISessionManagementService>().GetLastUsedSession());
        Assert.Equal(AuthState.LoggedOut, State.AuthInfo.State);
    }

    [Fact]
    public async Task A_2fa_user_signs_in_with_a_resent_code_after_a_wrong_one()
    {
        const string email = "ben@harbor.example";
        var login = Get<ILoginService>();
        var errors = new List<LoginErrors>();
        login.ErrorOccurred += (error, _) => errors.Add(error);

        Assert.True(await login.LogIn(new LoginArgs(email, "Harbor-2FA-2024!", 3600, null!)));
        var required = Assert.IsType<TwoFaRequiredAuthInfo>(State.AuthInfo);
        Assert.False(await login.ContinueLoginWith2FaCode(new TwoFaCode("not-the-code", TwoFaCodeType.App)));
        var resent = await login.RequestSmsCode();
        var signedIn = await login.ContinueLoginWith2FaCode(new TwoFaCode(await fixture.CodeOf(email, "sms"), TwoFaCodeType.Sms));

        Assert.Equal(TwoFaType.App, required.TwoFaType);
        Assert.True(required.IsSmsFallBackEnabled);
        Assert.Equal([LoginErrors.TwoFaInvalidCode], errors);
        Assert.EndsWith("0142", resent.MaskedPhone);
        Assert.True(signedIn);
        Assert.Equal(AuthState.LoggedIn, State.AuthInfo.State);
    }

    [Fact]
    public async Task The_user_of_two_firms_chooses_the_firm()
    {
        var login = Get<ILoginService>();
        var firmSelectionRequired = false;
        login.FirmSelectionRequired += () => firmSelectionRequired = true;

        Assert.False(await login.LogIn(new LoginArgs("carla@multi.example", "TwoFirms-2024!", 3600, null!)));
        var choosing = Assert.IsType<LoggedOutAuthInfo>(State.AuthInfo);
        var firms = Get<IFirmInfoService>().PossibleFirms.Select(f => f.Id).ToList();
        Assert.True(await login.ContinueLoginWithFirmId(102));

        Assert.True(firmSelectionRequired);
        Assert.Equal(LoggedOutStatus.FirmNameRequired, choosing.Status);
        Assert.Equal([101L, 102L], firms);
        Assert.Equal(AuthState.LoggedIn, State.AuthInfo.State);
        Assert.Equal(102, ((IUserInfo)login).FirmId);
    }
}
