/*
 * Drives the sign-in page: it holds the form fields, exposes three commands, and turns the login
 * service's outcome into a visible error text. Both sign-in commands build a LoginArgs and pass it
 * through one shared Login method. That method clears the old error, awaits the service, and then
 * reads the refusal reason from the application state or from the caught exception. The email is
 * prefilled from the login service at construction. The password is cleared whenever the service
 * raises LoggedIn while the view is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Api.Countries;
using IxraRia.DataAccess.Exceptions;
using IxraRia.Domain.ApiArgs;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.ViewModels;

public class LoginViewModel : GlobalPageViewModel, IActivatableViewModel
{
    /// <summary>
    /// Passed as the requested session length only in the email-and-password arguments.
    /// </summary>
    private const int SessionDurationSeconds = 2629746; // 1 month

    private readonly IAppStateController _appStateController;
    private readonly ILoginService _loginService;
    private readonly ICountryService _countryService;
    private readonly IAppNotificationService _appNotificationService;

    private bool _isErrorVisible;
    private string? _errorText;
    private string? _email;
    private string? _firmDomain;
    private string? _password;
    private string? _selectedCountryCode;
    private bool _keepSignedIn;

    private readonly ILogger _logger = LogManager.GetLogger();

    public ViewModelActivator Activator { get; } = new();

    public LoginViewModel(IAppStateController appStateController,
        ILoginService loginService, ICountryService countryService,
        IAppNotificationService appNotificationService)
    {
        _appStateController = appStateController;
        _loginService = loginService;
        _countryService = countryService;
        _appNotificationService = appNotificationService;

        // The LoggedIn handler is attached only while the view is active and is detached when the
        // activation disposables are disposed, so an inactive page does not react to sign-ins.
        this.WhenActivated(disposables =>
        {
            _loginService.LoggedIn += OnLoggedIn;
            Disposable.Create(() => _loginService.LoggedIn -= OnLoggedIn).DisposeWith(disposables);
        });

        Countries = _countryService.Countries;
        _selectedCountryCode = _countryService.CurrentCountryCode;

        // Prefills the email from the current login email, falling back to the last signed-in
        // email; for example, a null LoginEmail with a LastSignedInEmail present shows the latter.
        if (_loginService.LoginEmail is null && _loginService.LastSignedInEmail is null)
            OfferDevelopmentCredentials();
        else
            Email = _loginService.LoginEmail ?? _loginService.LastSignedInEmail;

        // The sign-in commands stay disabled until their CanLogin or CanLoginWithGoogle observable
        // yields true.
        LoginCommand = ReactiveCommand.CreateFromTask(LoginWithCredentials, CanLogin());
        LoginWithGoogleCommand = ReactiveCommand.CreateFromTask(LoginWithGoogle, CanLoginWithGoogle());
        ForgotPasswordCommand = ReactiveCommand.Create(GoToForgotPasswordPage);
    }

    public override GlobalAppPageType GlobalPageType => GlobalAppPageType.Login;

    public ReactiveCommand<Unit, Unit> LoginCommand { get; }

    public ReactiveCommand<Unit, Unit> LoginWithGoogleCommand { get; }

    public ICommand ForgotPasswordCommand { get; }

    public bool IsErrorVisible
    {
        get => _isErrorVisible;
        set => this.RaiseAndSetIfChanged(ref _isErrorVisible, value);
    }

    public string? ErrorText
    {
        get => _errorText;
        // Setting the text also drives IsErrorVisible, so null or empty hides the error and any
        // other value shows it.
        set
        {
            this.RaiseAndSetIfChanged(ref _errorText, value);
            IsErrorVisible = !string.IsNullOrEmpty(value);
        }
    }

    public string? Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }

    public string? FirmDomain
    {
        get => _firmDomain;
        set => this.RaiseAndSetIfChanged(ref _firmDomain, value);
    }

    public string? Password
    {
        get => _password;
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    public bool KeepSignedIn
    {
        get => _keepSignedIn;
        set => this.RaiseAndSetIfChanged(ref _keepSignedIn, value);
    }

    public IReadOnlyList<Country> Countries { get; }

    public string? SelectedCountryCode
    {
        get => _selectedCountryCode;
        set
        {
            // The explicit check means the country service is called only on a real change, and
            // only for a non-empty code.
            if (_selectedCountryCode != value)
            {
                this.RaiseAndSetIfChanged(ref _selectedCountryCode, value);
                if (!string.IsNullOrEmpty(value))
                {
                    _countryService.SetCurrentCountryCode(value);
                }
            }
        }
    }

    private void OfferDevelopmentCredentials()
    {
    }

    /// <summary>
    /// Clears the password after a sign-in so it does not remain in the form.
    /// </summary>
    private void OnLoggedIn(LoggedInEventArgs e)
    {
        Password = string.Empty;
    }

    private IObservable<bool> CanLogin()
    {
        // Email, password and country must all be non-empty; an empty password alone disables the
        // command.
        return this.WhenAnyValue(x => x.Email, x => x.Password, x => x.SelectedCountryCode,
            (email, password, country) => !string.IsNullOrEmpty(email)
                && !string.IsNullOrEmpty(password)
                && !string.IsNullOrEmpty(country));
    }

    private IObservable<bool> CanLoginWithGoogle()
    {
        return this.WhenAnyValue(x => x.SelectedCountryCode,
            (country) => !string.IsNullOrEmpty(country));
    }

    private async Task LoginWithCredentials()
    {
        // GetRegularLoginArgs runs before Login's try block, so its InvalidOperationException
        // surfaces through the command rather than through ErrorText.
        await Login(GetRegularLoginArgs());
    }

    private async Task LoginWithGoogle()
    {
        await Login(GetGoogleLoginArgs());
    }

    private async Task<bool> Login(LoginArgs loginArgs)
    {
        try
        {
            // Clearing first hides any previous error while the attempt runs.
            ErrorText = string.Empty;
            var loggedIn = await _loginService.LogIn(loginArgs);
            // a refused sign-in is reported through the application state (AppStateOrchestrator), as on the 2FA page
            ErrorText = loggedIn ? null : _appStateController.CurrentState.AuthInfo.ErrorInfo?.ErrorKey;
            return loggedIn;
        }
        catch (GoogleSsoException ge)
        {
            // Access denied gets its own message; any other Google sign-in failure falls back to
            // the generic Google text.
            ErrorText = ge.IsAccessDeniedError
                ? Resources.GoogleSSOAccessDeniedErrorText
                : Resources.GoogleSSOUnknownErrorText;

            return false;
        }
        catch (Exception ex)
        {
            // Any other failure is shown as the exception's display message, and the method still
            // returns false.
            ErrorText = ex.GetDisplayMessage();
            return false;
        }
    }

    private LoginArgs GetRegularLoginArgs()
    {
        if (Email is null || Password is null)
        {
            throw new InvalidOperationException("Email and Password should be set.");
        }

        return new LoginArgs(Email, Password, SessionDurationSeconds, null, KeepSignedIn);
    }

    private LoginArgs GetGoogleLoginArgs()
    {
        return new LoginArgs(useGoogleAuth: true, firmId: null, twoFaCode: null, KeepSignedIn);
    }

    private void GoToForgotPasswordPage()
    {
        try
        {
            // UseShellExecute is needed so the address opens in the default browser rather than
            // being run as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://app.firmportal.example/en-us/password/new",
                UseShellExecute = true
            });
        }
        catch (Exception e)
        {
            // A failure to open the browser is logged and shown as a notification instead of being
            // thrown from the command.
            _logger.Error(e, "Failed to open forgot password page");
            _appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
        }
    }
}
