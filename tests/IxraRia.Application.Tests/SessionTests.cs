using IxraRia.Application.ApplicationState;
using IxraRia.Application.Interfaces;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using static IxraRia.Application.Tests.ApplicationFixture;

namespace IxraRia.Application.Tests;

[Collection(ApplicationCollection.Name)]
public class SessionTests(ApplicationFixture fixture) : IAsyncLifetime
{
    public Task InitializeAsync() => SignOutAsync();

    public Task DisposeAsync() => SignOutAsync();

    [Fact]
    public async Task A_kept_session_is_restored_after_a_restart()
    {
        Assert.True(await Get<ILoginService>().LogIn(new LoginArgs(Email, Password, 3600, null!, keepSignedIn: true)));

        await fixture.RestartAsync();

        Assert.Equal(AuthState.LoggedIn, State.AuthInfo.State);
        Assert.Equal(Email, Get<ILoginService>().LastSignedInEmail);
        Assert.Equal(101, ((IUserInfo)Get<ILoginService>()).FirmId);
    }

    [Fact]
    public async Task A_paused_session_is_resumed()
    {
        Assert.True(await Get<ILoginService>().LogIn(new LoginArgs(Email, Password, 3600, null!)));
        var sessionPause = Get<ISessionPauseService>();

        await fixture.PostAdmin($"pause?email={Uri.EscapeDataString(Email)}");
        Assert.True(await sessionPause.CheckSessionPausedAsync());
        await Until(() => State.Lifecycle == AppLifecycleState.Paused);
        var resumed = await sessionPause.ResumeSessionAsync();

        Assert.True(resumed);
        Assert.Equal(AppLifecycleState.Running, State.Lifecycle);
        Assert.Equal(AuthState.LoggedIn, State.AuthInfo.State);
        Assert.False(await sessionPause.CheckSessionPausedAsync());
        Assert.Contains(fixture.Analytics.Events, e => e.EventName == "session_paused");
    }

    [Fact]
    public async Task The_accounts_tracker_updates_an_account_on_a_cable_signal()
    {
        Assert.True(await Get<ILoginService>().LogIn(new LoginArgs(Email, Password, 3600, null!)));
        var accounts = Get<IAccountsService>();
        var updated = new TaskCompletionSource<Account>(TaskCreationOptions.RunContinuationsAsynchronously);
        const string newName = "Cedar Street Bakery & Cafe";
        accounts.AccountSetUpdated += (_, e) =>
        {
            if (e.Accounts.FirstOrDefault(a => a.Id == 5003 && a.FullName == newName) is { } account)
                updated.TrySetResult(account);
        };
        await Until(() => Get<IAnyCableClient>().State == System.Net.WebSockets.WebSocketState.Open);
        await Task.Delay(300); // the channel subscriptions are confirmed

        await fixture.PostAdmin($"accounts/5003/touch?name={Uri.EscapeDataString(newName)}");

        var account = await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(newName, (await accounts.GetAccounts()).Single(a => a.Id == 5003).FullName);
        Assert.False(account.IsArchived);
    }

    [Fact]
    public async Task Archived_accounts_are_listed_only_while_the_setting_shows_them()
    {
        Assert.True(await Get<ILoginService>().LogIn(new LoginArgs(Email, Password, 3600, null!)));
        var settings = Get<IUserSettingsService>();
        var preferences = settings.GetUserPreferences();
        var accounts = Get<IAccountsService>();
        for (var tries = 0; tries < 100 && !(await accounts.GetAccounts()).Any(); tries++)
            await Task.Delay(100); // the tracker loads the accounts after the sign-in
        Assert.False(preferences.ShowArchivedAccounts);
        Assert.DoesNotContain(await accounts.GetAccounts(), a => a.Id == 5030);

        preferences.ShowArchivedAccounts = true;
        settings.SetUserPreferences(preferences);
        try
        {
            Assert.Contains(await accounts.GetAccounts(), a => a.Id == 5030 && a.IsArchived);
        }
        finally
        {
            preferences.ShowArchivedAccounts = false;
            settings.SetUserPreferences(preferences);
        }
    }

    [Fact]
    public void Stored_settings_that_do_not_open_are_dropped_for_the_defaults()
    {
        var settings = Get<IUserSettingsService>();
        var file = Path.Combine(ApplicationContext.AppData.AppFolder, "LanneTecSettings.cfg");
        File.WriteAllBytes(file, [1, 2, 3]);

        ApplicationContext.ReloadSettings(); // as the start reads them

        Assert.False(File.Exists(file));
        Assert.False(settings.GetUserPreferences().ShowArchivedAccounts);
    }
}
