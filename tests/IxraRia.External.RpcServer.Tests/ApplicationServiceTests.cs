using Grpc.Core;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Events;
using IxraRia.Application.Interfaces;
using IxraRia.Common.EventBus;
using IxraRia.DataAccess.Interfaces;
using IxraRia.External.RpcServer.Generated;
using IxraRia.Uploads.Application.Services;
using static IxraRia.External.RpcServer.Tests.RpcServerFixture;

namespace IxraRia.External.RpcServer.Tests;

[Collection(RpcServerCollection.Name)]
public class ApplicationServiceTests(RpcServerFixture fixture) : IAsyncLifetime
{
    private const string Email = "anna@harbor.example";
    private const string Password = "Harbor-2024!";

    public Task InitializeAsync() => SignOutAsync();

    public Task DisposeAsync() => SignOutAsync();

    [Fact]
    public async Task Answers_the_state_of_the_started_application()
    {
        var state = await fixture.Application.GetStateAsync(new ApplicationStateRequest());
        var initialization = await fixture.Application.GetInitializationStateAsync(new InitializationStateRequest());
        var countries = await fixture.Application.GetLoadedCountryCodesAsync(new LoadedCountryCodesRequest());

        Assert.Equal(nameof(AuthState.LoggedOut), state.AuthState.AuthState);
        Assert.Equal(nameof(NetworkState.Online), state.NetworkState);
        Assert.True(initialization.IsInitialized);
        Assert.Equal(Get<ICountryService>().Countries.Select(c => c.IsoCode), countries.CountryCodes);
        Assert.Contains("US", countries.CountryCodes);
    }

    [Fact]
    public async Task Login_signs_in_and_the_drive_and_the_printer_answer()
    {
        var login = await fixture.Application.LoginAsync(new LoginRequest { UserName = Email, Password = Password });
        var state = await fixture.Application.GetStateAsync(new ApplicationStateRequest());
        var drive = await fixture.Drive.GetStateAsync(new EmptyMessage());
        var printer = await fixture.Printer.GetPrinterHealthStatusAsync(new GetPrinterHealthStatusRequest());

        Assert.True(login.Result);
        Assert.Equal(nameof(AuthState.LoggedIn), state.AuthState.AuthState);
        Assert.Equal(101, ((IUserInfo)Get<ILoginService>()).FirmId);
        Assert.Equal("Disconnected", drive.State);
        Assert.Equal((await Get<IPrinterHealthStatusService>().GetPrinterHealthStatusAsync()).IsHealthy, printer.IsHealthy);
    }

    [Fact]
    public async Task A_wrong_password_answers_false_and_the_state_names_the_error()
    {
        var login = await fixture.Application.LoginAsync(new LoginRequest { UserName = Email, Password = "wrong password" });

        Assert.False(login.Result);
        await Until(() => State.AuthInfo.ErrorInfo != null);
        var state = await fixture.Application.GetStateAsync(new ApplicationStateRequest());
        Assert.Equal(nameof(AuthState.LoggedOut), state.AuthState.AuthState);
        Assert.Equal(nameof(AuthErrorCode.InvalidCredentials), state.AuthState.AuthErrorCode);
    }

    [Fact]
    public async Task A_user_with_a_second_factor_and_no_code_is_not_signed_in()
    {
        var login = await fixture.Application.LoginAsync(new LoginRequest { UserName = "ben@harbor.example", Password = "Harbor-2FA-2024!" });

        Assert.False(login.Result);
        Assert.IsType<TwoFaRequiredAuthInfo>(State.AuthInfo);
    }

    [Fact]
    public async Task A_user_of_several_firms_signs_in_to_the_firm_named()
    {
        var login = await fixture.Application.LoginAsync(new LoginRequest
        {
            UserName = "carla@multi.example", Password = "TwoFirms-2024!", FirmName = "Birch & Co Accounting",
        });

        Assert.True(login.Result);
        Assert.Equal(AuthState.LoggedIn, State.AuthInfo.State);
        Assert.Equal(102, ((IUserInfo)Get<ILoginService>()).FirmId);
    }

    [Fact]
    public async Task Quit_asks_the_application_to_quit_and_the_shutdown_stops_the_server()
    {
        var quit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Get<IEventBus>().Subscribe<QuitAppEvent>(_ => quit.TrySetResult());

        await fixture.Application.QuitAsync(new QuitRequest());
        await quit.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // What the host does on the quit request: the graceful shutdown, which stops the started services.
        await Get<IGracefulShutdown>().ShutdownAsync();
        Assert.False(File.Exists(fixture.InfoFile));
        var call = await Assert.ThrowsAsync<RpcException>(async () => await fixture.Application.GetStateAsync(new ApplicationStateRequest()));
        Assert.Equal(StatusCode.Unavailable, call.StatusCode);

        await fixture.RestartAsync();
    }
}
