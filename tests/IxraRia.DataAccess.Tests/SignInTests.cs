using IxraRia.Core.Domain.Exceptions;
using IxraRia.DataAccess.Exceptions;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.DataAccess.Tests;

[Collection(StandInCollection.Name)]
public class SignInTests(StandInFixture fixture)
{
    [Fact]
    public async Task Signs_in_and_reads_the_current_actor_and_licence()
    {
        var login = DataAccess.CreateLoginClient();

        var result = await login.LogIn(new LoginArgs(StandInFixture.Email, StandInFixture.Password, 3600, null!));
        fixture.Connection.SetLoginInfo(result.RefreshToken, result.AuthTokenId, result.AccessToken);
        var actor = await login.GetCurrentActor();
        var license = await login.GetCurrentLicense();

        Assert.Equal(StandInFixture.Email, result.UserProfile.Email);
        Assert.Equal(101, result.UserProfile.FirmId);
        Assert.Equal("127.0.0.1", result.Host);
        Assert.NotEqual("client", actor.ActorType);
        Assert.True(actor.CanCreateDocument);
        Assert.Equal(101, actor.FirmId);
        Assert.Equal(new DateTimeOffset(2025, 2, 1, 0, 0, 0, TimeSpan.Zero), license.TrialExpiresAt);
    }

    [Fact]
    public async Task A_wrong_password_gives_the_wrong_credentials_error()
    {
        var error = await Assert.ThrowsAsync<AuthorizationException>(() =>
            DataAccess.CreateLoginClient().LogIn(new LoginArgs(StandInFixture.Email, "wrong", 3600, null!)));

        Assert.Equal(AuthorizationErrorCodes.WrongUserNameOrPassword, error.AuthErrorCode);
    }

    [Fact]
    public async Task A_2fa_user_is_asked_for_a_code_and_signs_in_with_the_sms_code()
    {
        const string email = "ben@harbor.example";
        var login = DataAccess.CreateLoginClient();
        var args = new LoginArgs(email, "Harbor-2FA-2024!", 3600, null!);

        var required = await Assert.ThrowsAsync<TwoFaRequiredException>(() => login.LogIn(args));
        args.SetFirmId(required.FirmId!.Value);
        var sent = await login.RequestSmsCode(args);
        args.SetCode(new TwoFaCode(LoggedCode(email, "sms"), TwoFaCodeType.Sms));
        var result = await login.LogIn(args);

        Assert.Equal(TwoFaType.App, required.AuthType);
        Assert.True(required.IsSms2FaEnabled);
        Assert.NotNull(sent.MaskedPhone);
        Assert.Equal(email, result.UserProfile.Email);
    }

    [Fact]
    public async Task A_user_of_several_firms_chooses_the_firm_to_sign_in_to()
    {
        var login = DataAccess.CreateLoginClient();
        var args = new LoginArgs("carla@multi.example", "TwoFirms-2024!", 3600, null!);

        var choice = await Assert.ThrowsAsync<MultipleFirmsException>(() => login.LogIn(args));
        args.SetFirmId(choice.AvailableFirms.Single(f => f.Name.StartsWith("Birch")).Id);
        var result = await login.LogIn(args);

        Assert.Equal(2, choice.AvailableFirms.Count);
        Assert.Equal(102, result.UserProfile.FirmId);
    }

    [Fact]
    public async Task A_paused_session_throws_session_paused_until_it_is_resumed()
    {
        await fixture.SignInAsync();
        var pauseResume = DataAccess.CreateSessionPauseResumeClient();

        fixture.Server.State.Pause(StandInFixture.Email, true);
        await Assert.ThrowsAsync<SessionPausedException>(() => DataAccess.CreateLoginClient().GetCurrentActor());
        await Assert.ThrowsAsync<SessionPausedException>(() => pauseResume.CheckSessionPauseStatus());
        await pauseResume.ResumeSession();

        await pauseResume.CheckSessionPauseStatus();
    }

    [Fact]
    public async Task Pings_and_reads_the_feature_flags()
    {
        await fixture.SignInAsync();

        await DataAccess.CreatePingClient().Ping();
        var flags = (await DataAccess.CreateFeatureFlagsClient().GetFeatureFlags()).ToList();

        Assert.Contains(flags, flag => flag.Name == "desktop_drive_modern_api" && flag.IsEnabled);
    }

    [Fact]
    public async Task Sends_a_problem_report_with_its_attachments()
    {
        await fixture.SignInAsync();

        var sent = await DataAccess.CreateFeedbackClient().SendFeedback(new SendFeedbackArgs
        {
            Email = StandInFixture.Email, Message = "The upload stalls.", AppVersionInfo = "IxraRia v. 5.1.0", OsInfo = "Linux", OsType = "linux",
            LogsAttachment = [1, 2, 3], ReportInfoAttachment = "report"u8.ToArray(),
        });

        var report = System.IO.Directory.GetDirectories(Path.Combine(fixture.Folder, "server", "error_reports")).Single();
        Assert.True(sent);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(report, "Logs.zip")));
        Assert.Contains("The upload stalls.", File.ReadAllText(Path.Combine(report, "fields.json")));
    }

    /// <summary>The code the stand-in "sent" (it writes its codes to its log).</summary>
    private string LoggedCode(string email, string type) => (string)fixture.Server.State.Codes(email)[type]!;
}
