using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Initialization;
using IxraRia.Presentation.Controls.DigitInput;
using IxraRia.Presentation.Controls.ListBox;
using IxraRia.Presentation.Controls.TextBoxes;
using IxraRia.Presentation.ViewModels;
using IxraRia.Presentation.ViewModels.TwoFa;
using IxraRia.Presentation.Views;
using Lang = IxraRia.Presentation.Assets.Lang.Resources;
using static IxraRia.Presentation.Tests.PresentationFixture;

namespace IxraRia.Presentation.Tests;

/// <summary>The pages before the main window: start, sign-in, second factor, firm choice, forced update, shut-down.</summary>
[Collection(PresentationCollection.Name)]
public sealed class SignInPagesTests(PresentationFixture fixture)
{
    [AvaloniaFact]
    public void StartUp_page_shows_the_initializer_progress()
    {
        var viewModel = new StartUpViewModel(Get<Common.EventBus.IEventBus>(), Get<IApplicationInitializer>());
        var window = Show(new StartUpView(), viewModel, "startup", 700, 576);

        Assert.Equal(Lang.StartUpViewFinishingText, viewModel.Status);
        Assert.True(Shows(window, Lang.StartUpViewFinishingText));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Login_page_shows_a_refused_sign_in_and_signs_in_into_Home()
    {
        await SignOutAsync();
        var window = ShowApp("login");
        var login = Assert.IsType<LoginViewModel>(((ApplicationViewModel)window.DataContext!).CurrentPage);
        Assert.Equal(2, window.GetVisualDescendants().OfType<LanneTecTextBox>().Count());

        login.Email = Email;
        login.Password = string.Empty;
        Assert.False(((System.Windows.Input.ICommand)login.LoginCommand).CanExecute(null));

        login.Password = "not the password";
        login.LoginCommand.Execute().Subscribe();
        await Until(() => Find<LanneTecSnackBar>(window) is { Text.Length: > 0 });
        Shot(window, "login-error");

        login.Password = Password;
        login.LoginCommand.Execute().Subscribe();
        await Until(() => Find<HomePageView>(window) is not null);
        Shot(window, "home");
        window.Close();
    }

    [AvaloniaFact]
    public async Task TwoFactor_page_asks_for_the_code_and_shows_a_wrong_one()
    {
        await SignOutAsync();
        await Get<Application.Interfaces.ILoginService>().LogIn(new Domain.ApiArgs.LoginArgs("ben@harbor.example", "Harbor-2FA-2024!", 3600, null!));
        await Until(() => State.AuthInfo is LoggedOutAuthInfo { Status: LoggedOutStatus.TwoFaRequired });
        var window = ShowApp("twofa");
        await Until(() => Find<TwoFactorView>(window) is not null);
        var twoFa = Assert.IsType<TwoFactorViewModel>(((ApplicationViewModel)window.DataContext!).CurrentPage);

        // a digit typed and then deleted leaves its box empty in the code, and the code is not complete
        var boxes = Find<DigitBoxInput>(window)!.GetVisualDescendants().OfType<TextBox>().ToList();
        foreach (var (box, digit) in boxes.Zip("123456"))
        {
            box.Text = digit.ToString();
            Dispatcher.UIThread.RunJobs();
        }
        boxes[2].Text = "";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("12 456", twoFa.TwoFaCode);
        Assert.False(((System.Windows.Input.ICommand)twoFa.LoginCommand).CanExecute(null));

        twoFa.TwoFaCode = "000000";
        ((System.Windows.Input.ICommand)twoFa.LoginCommand).Execute(null);
        await Until(() => twoFa.CodeError is { Length: > 0 } && Shows(window, twoFa.CodeError));
        Shot(window, "twofa-error");

        twoFa.GoBackCommand.Execute(null);
        await Until(() => Find<LoginView>(window) is not null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TwoFactor_page_by_email_shows_the_address_the_code_went_to()
    {
        await SignOutAsync();
        await Get<Application.Interfaces.ILoginService>().LogIn(new Domain.ApiArgs.LoginArgs("dana@birch.example", "Birch-Email-2024!", 3600, null!));
        await Until(() => State.AuthInfo is LoggedOutAuthInfo { Status: LoggedOutStatus.TwoFaRequired });
        var window = ShowApp("twofa-email");
        await Until(() => Find<TwoFactorView>(window) is not null);

        await Until(() => Shows(window, "dana@birch.example"));
        window.Close();
        await SignOutAsync();
    }

    [AvaloniaFact]
    public async Task SelectFirm_page_lists_the_firms_of_a_user_in_several()
    {
        await SignOutAsync();
        await Get<Application.Interfaces.ILoginService>().LogIn(new Domain.ApiArgs.LoginArgs("carla@multi.example", "TwoFirms-2024!", 3600, null!));
        var window = ShowApp("select-firm");
        await Until(() => Find<SelectFirmView>(window) is not null);
        var list = Find<LanneTecListBox>(window)!;
        Assert.Equal(2, list.ItemCount);
        Shot(window, "select-firm");

        var selectFirm = Assert.IsType<SelectFirmViewModel>(((ApplicationViewModel)window.DataContext!).CurrentPage);
        selectFirm.SelectedFirm = selectFirm.Firms[1];
        ((System.Windows.Input.ICommand)selectFirm.ApplySelectionCommand).Execute(null);
        await Until(() => Find<HomePageView>(window) is not null);
        window.Close();
        await SignOutAsync();
    }

    [AvaloniaFact]
    public async Task Update_page_shows_when_the_server_blocks_this_version()
    {
        await SignOutAsync();
        await fixture.SetReleaseAsync("99.0.0", "99.0.0");
        try
        {
            await Get<Application.Interfaces.ILoginService>().LogIn(new Domain.ApiArgs.LoginArgs(Email, Password, 3600, null!));
            var window = ShowApp("update");
            await Until(() => Find<UpdateView>(window) is not null);
            Shot(window, "update");
            window.Close();
        }
        finally
        {
            await fixture.SetReleaseAsync("5.1.0", "");
        }
    }

    [AvaloniaFact]
    public void ShuttingDown_page_shows_the_shutdown_stage()
    {
        var viewModel = Get<ShuttingDownViewModel>();
        viewModel.UpdateDataBeforeDisplay();
        var window = Show(new ShuttingDownView(), viewModel, "shutting-down", 700, 576);

        Assert.False(string.IsNullOrEmpty(viewModel.Status));
        Assert.True(Shows(window, viewModel.Status));
        window.Close();
    }
}
