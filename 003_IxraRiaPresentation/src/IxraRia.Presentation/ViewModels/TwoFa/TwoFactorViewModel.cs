/*
 * Drives the two-factor sign-in page. On display it reads the current auth state to choose email,
 * SMS or app code entry and records which methods the user may switch between. Its commands submit
 * the typed code, request a new code with a cooldown, switch to the alternate method, log out, or
 * open an email to the firm or to support. After a failed submit or request,
 * ProcessRequestCodeError turns the auth error code from app state into CodeError text, a blocked
 * reason and notifications, then recomputes AlternateTwoFaType. ViewMode, TwoFABlockedReason and
 * _possibleTwoFaMethods are the shared state behind CurrentRequestCommand, CanFallbackToSms and
 * the switch command's enablement, so UpdateDataBeforeDisplay should run before the commands are
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Exceptions;
using IxraRia.Domain.ApiArgs;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.ViewModels.TwoFa;

public class TwoFactorViewModel : GlobalPageViewModel
{
    /// <summary>
    /// Login is enabled only when TwoFaCode has exactly this many characters and no spaces.
    /// </summary>
    private const int CodeLengthConst = 6;
    /// <summary>
    /// Floor, in minutes, for the cooldown started after each successful code request, used even
    /// when the server's resend time is sooner or missing.
    /// </summary>
    private const int SendCodeCooldownMin = 1;
    private const int SendCodeLockedCooldownMin = 10;

    private readonly ILogger _logger;
    private readonly IAppStateController _appStateController;
    private readonly IEmailService _emailService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly ILoginService _loginService;

    private string _twoFaCode = string.Empty;
    private TwoFaViewMode _viewMode;
    private string? _displayEmail;
    private string? _codeError;
    private TwoFABlockedReason _twoFABlockedReason;
    /// <summary>
    /// Methods the user may switch between, with the displayed method first and Sms appended when
    /// SMS fallback is enabled. It starts empty, so CanFallbackToSms is false until
    /// UpdateDataBeforeDisplay fills it.
    /// </summary>
    private List<TwoFaViewMode> _possibleTwoFaMethods = [];
    private string? _displayMaskedPhoneNumber;
    private AlternateTwoFaType _alternateTwoFaType;

    public TwoFactorViewModel(
        IAppStateController appStateController,
        ILoginService loginService,
        IEmailService emailService,
        IAppNotificationService appNotificationService)
    {
        _logger = LogManager.GetLogger();
        _appStateController = appStateController;
        _emailService = emailService;
        _appNotificationService = appNotificationService;
        _loginService = loginService;

        // The command is enabled only while CanLogin's observable yields true.
        LoginCommand = ReactiveCommand.CreateFromTask(Login, CanLogin());

        GoBackCommand = ReactiveCommand.CreateFromTask(GoBack);

        // Enablement follows AlternateTwoFaType and TwoFABlockedReason through
        // CanSwitchToAlternateMethod.
        SwitchToAlternateMethod = ReactiveCommand.CreateFromTask(SwitchToAlternateMethodAsync, CanSwitchToAlternateMethod());

        ContactFirmCommand = ReactiveCommand.Create(ContactFirm);
        ContactSupportCommand = ReactiveCommand.Create(ContactSupport);

        // Both instances wrap the same RequestCodeAsync, which picks SMS or email from ViewMode
        // when it runs. Cooldown is started and checked through CurrentRequestCommand, which
        // selects one of these two instances by mode.
        RequestSmsCommandVm = new TwoFactorCodeRequestCommandVm(RequestCodeAsync);
        RequestEmailCommandVm = new TwoFactorCodeRequestCommandVm(RequestCodeAsync);
    }

    public TwoFactorCodeRequestCommandVm RequestSmsCommandVm { get; private set; }

    public TwoFactorCodeRequestCommandVm RequestEmailCommandVm { get; private set; }

    /// <summary>
    /// In App mode this is null, so RequestCodeAsync does nothing there. It is computed, and
    /// setting ViewMode does not raise a change for it, which is why UpdateCodeRequestCommand
    /// raises one explicitly.
    /// </summary>
    public TwoFactorCodeRequestCommandVm? CurrentRequestCommand =>
        ViewMode switch
        {
            TwoFaViewMode.Sms => RequestSmsCommandVm,
            TwoFaViewMode.Email => RequestEmailCommandVm,
            _ => null,
        };

    public override GlobalAppPageType GlobalPageType => GlobalAppPageType.TwoFa;

    public IReactiveCommand LoginCommand { get; }

    public ICommand ContactFirmCommand { get; }

    public ICommand ContactSupportCommand { get; }

    public ICommand GoBackCommand { get; }
    
    public ICommand SwitchToAlternateMethod { get; }

    public int CodeLength => CodeLengthConst;

    public TwoFABlockedReason TwoFABlockedReason
    {
        get => _twoFABlockedReason;
        set => this.RaiseAndSetIfChanged(ref _twoFABlockedReason, value);
    }

    public string TwoFaCode
    {
        get => _twoFaCode;
        set => this.RaiseAndSetIfChanged(ref _twoFaCode, value);
    }

    public TwoFaViewMode ViewMode
    {
        get => _viewMode;
        set => this.RaiseAndSetIfChanged(ref _viewMode, value);
    }

    public bool CanFallbackToSms => _possibleTwoFaMethods.Contains(TwoFaViewMode.Sms);

    public string? DisplayEmail
    {
        get => _displayEmail;
        set => this.RaiseAndSetIfChanged(ref _displayEmail, value);
    }

    public string? CodeError
    {
        get => _codeError;
        set => this.RaiseAndSetIfChanged(ref _codeError, value);
    }

    public string? DisplayMaskedPhoneNumber
    {
        get => _displayMaskedPhoneNumber;
        private set => this.RaiseAndSetIfChanged(ref _displayMaskedPhoneNumber, value);
    }

    public AlternateTwoFaType AlternateTwoFaType
    {
        get => _alternateTwoFaType;
        set => this.RaiseAndSetIfChanged(ref _alternateTwoFaType, value);
    }

    /// <summary>
    /// Does nothing unless the stored AuthInfo is a TwoFaRequiredAuthInfo. CodeError is cleared
    /// first so a message from an earlier attempt does not carry over.
    /// </summary>
    public override void UpdateDataBeforeDisplay()
    {
        AuthInfo authInfo = _appStateController.CurrentState.AuthInfo;
        CodeError = null;

        if (authInfo is TwoFaRequiredAuthInfo twoFaAuthInfo)
        {
            // On the Email and EmailExhausted path, _possibleTwoFaMethods is set only when SMS
            // fallback is enabled. Otherwise it keeps its previous value.
            if (twoFaAuthInfo.TwoFaType is IxraRia.Application.ApplicationState.TwoFaType.Email or
                IxraRia.Application.ApplicationState.TwoFaType.EmailExhausted)
            {
                this.ViewMode = TwoFaViewMode.Email;
                DisplayEmail = _loginService.LoginEmail ?? string.Empty;
                if (twoFaAuthInfo.IsSmsFallBackEnabled)
                {
                    _possibleTwoFaMethods = [ViewMode, TwoFaViewMode.Sms];
                }

                // Applies whatever auth error is already stored, so an exhausted or limited state
                // is shown as soon as the page opens. With no error code, this only clears
                // CodeError and recalculates the alternate method.
                ProcessRequestCodeError(Resources.TwoFaUnknownCodeRequestError);
            }
            else
            {
                // Every type other than App ends up in Email view here.
                this.ViewMode = twoFaAuthInfo.TwoFaType switch
                {
                    IxraRia.Application.ApplicationState.TwoFaType.App => TwoFaViewMode.App,
                    _ => TwoFaViewMode.Email,
                };

                if (twoFaAuthInfo.IsSmsFallBackEnabled)
                {
                    _possibleTwoFaMethods = [ViewMode, TwoFaViewMode.Sms];
                }
                else
                {
                    _possibleTwoFaMethods = [ViewMode];
                }

                if (ViewMode == TwoFaViewMode.Email)
                {
                    DisplayEmail = _loginService.LoginEmail ?? string.Empty;
                }

                // Clears any block left from an earlier visit before the alternate method is
                // calculated, because CalculateAlternateTwoFaType forces None while
                // AllOtpExhausted is set.
                TwoFABlockedReason = TwoFABlockedReason.None;
                CalculateAlternateTwoFaType();
            }
        }
    }

    /// <summary>
    /// Example: "123456" passes. "12345 " fails even though it has six characters, because it
    /// contains a space. A null or shorter string also fails.
    /// </summary>
    private IObservable<bool> CanLogin()
    {
        // Validate when 2FA code filled
        var valid = this.WhenAnyValue(
            x => x.TwoFaCode,
            x => x != null && x.Length == CodeLength && !x.Contains(' '));

        return valid;
    }

    private async Task Login()
    {
        try
        {
            // An unrecognised view mode sends the code as an App code.
            TwoFaCodeType type = ViewMode switch
            {
                TwoFaViewMode.Email => TwoFaCodeType.Email,
                TwoFaViewMode.Sms => TwoFaCodeType.Sms,
                TwoFaViewMode.App => TwoFaCodeType.App,
                _ => TwoFaCodeType.App,
            };

            // A false result means the service recorded the failure in app state.
            // ProcessRequestCodeError reads the error code from there instead of from this call.
            var result = await _loginService.ContinueLoginWith2FaCode(new TwoFaCode(TwoFaCode, type));

            if (!result)
            {
                // The stored ErrorKey, or the generic login error text when it is missing, is used
                // only as the fallback message for codes that have no specific description.
                var defaultMsg = _appStateController.CurrentState.AuthInfo.ErrorInfo?.ErrorKey ?? Resources.LoginUnknownErrorText;

                ProcessRequestCodeError(defaultMsg);
                // Clearing the code makes CanLogin false, so Login stays disabled until a full new
                // code is typed.
                TwoFaCode = string.Empty;
            }
        }
        catch (Exception e)
        {
            // An exception only logs and shows a notification. It leaves CodeError and
            // TwoFABlockedReason unchanged and keeps the typed code.
            _logger.LogGenericException(e, "Login with the 2FA code failed.");
            _appNotificationService.ShowErrorNotification(e.GetDisplayMessage());
        }
    }

    private void ContactFirm()
    {
        string? failureStringKey;
        // With no login email, the firm is never contacted. The literal key is shown as the
        // notification text and also written to the log.
        if (string.IsNullOrEmpty(_loginService.LoginEmail))
        {
            // Something is very wrong - this should never happen
            // 2FA can be requested only for existent users, so email address should be present
            failureStringKey = "InvalidEmailAddress";

            _appNotificationService.ShowErrorNotification(failureStringKey);
            _logger.Warn(failureStringKey);

            return;
        }

        // A failure that reports no error value is silent. Each known error becomes a string key
        // that is passed unchanged to both the notification and the log.
        if (!_emailService.TryContactFirm(out var sendEmailError) &&
            sendEmailError.HasValue)
        {
            failureStringKey = sendEmailError.Value switch
            {
                SendEmailError.NoEmailApp => "SendEmailNoEmailAppError",
                SendEmailError.FailedToOpenEmailApp => "FailedToOpenEmailApp",
                SendEmailError.InvalidEmailAddress => "InvalidEmailAddress",
                SendEmailError.EmptyEmailAddress => "EmptyEmailAddress",
                _ => "UnknownError",
            };

            _appNotificationService.ShowErrorNotification(failureStringKey);
            _logger.Warn(failureStringKey);
        }
    }

    private void ContactSupport()
    {
        // Same error mapping as ContactFirm, but without the login-email check.
        if (!_emailService.TryContactSupport(out var sendEmailError) &&
            sendEmailError.HasValue)
        {
            var failureStringKey = sendEmailError.Value switch
            {
                SendEmailError.NoEmailApp => "SendEmailNoEmailAppError",
                SendEmailError.FailedToOpenEmailApp => "FailedToOpenEmailApp",
                SendEmailError.InvalidEmailAddress => "InvalidEmailAddress",
                SendEmailError.EmptyEmailAddress => "EmptyEmailAddress",
                _ => "UnknownError",
            };

            _appNotificationService.ShowErrorNotification(failureStringKey);
            _logger.Warn(failureStringKey);
        }
    }

    /// <summary>
    /// Returns null without calling the service when in App mode or while the current mode's
    /// command is cooling down.
    /// </summary>
    private async Task<TwoFaCodeRequestResult?> RequestCodeAsync()
    {
        if (CurrentRequestCommand == null || CurrentRequestCommand.IsInCooldown)
        {
            return null;
        }

        try
        {
            TwoFaCodeRequestResult? requestResult = null;
            // Only an SMS response updates the masked phone number shown to the user.
            if (ViewMode == TwoFaViewMode.Sms)
            {
                requestResult = await _loginService.RequestSmsCode();
                if (requestResult != null)
                {
                    DisplayMaskedPhoneNumber = requestResult?.MaskedPhone;
                }
            }
            else if (ViewMode == TwoFaViewMode.Email)
            {
                requestResult = await _loginService.RequestEmailCode();
            }

            // A null result counts as a failure. The stored auth error is processed, and no
            // cooldown starts, so the user can request again immediately.
            if (requestResult == null)
            {
                ProcessRequestCodeError(Resources.TwoFaUnknownCodeRequestError);
            }
            else if (requestResult.OtpResendAvailableAt != null)
            {
                // Rounds the time until resend up to whole minutes. Example: 2 minutes 10 seconds
                // gives 2.17, which rounds to 3. Thirty seconds gives 1. A time already past gives
                // zero or less, which Math.Max raises to 1.
                int cooldown = (int)Math.Ceiling(
                    (requestResult.OtpResendAvailableAt.Value - DateTime.UtcNow).TotalMinutes);
                CurrentRequestCommand.StartCooldown(Math.Max(cooldown, SendCodeCooldownMin));
            }
            else
            {
                CurrentRequestCommand.StartCooldown(SendCodeCooldownMin);
            }

            // Runs after both success and null results so the view re-reads the computed command
            // and its cooldown.
            UpdateCodeRequestCommand();
            return requestResult;
        }
        catch (Exception e)
        {
            // On an exception no cooldown is started and CodeError is left as it was. The caller
            // gets null.
            _appNotificationService.ShowErrorNotification(e.GetDisplayMessage());
            _logger.Warn(e.Message);
            return null;
        }
    }

    private void UpdateCodeRequestCommand() => this.RaisePropertyChanged(nameof(CurrentRequestCommand));

    /// <summary>
    /// Takes the error code from app state, not from the argument. The argument serves only as
    /// fallback text. Codes not listed below leave CodeError null and TwoFABlockedReason unchanged,
    /// and the alternate method is recomputed in every case.
    /// </summary>
    private void ProcessRequestCodeError(string? defaultUnknownErrorMsg)
    {
        AuthErrorCode? currentAuthError = _appStateController.CurrentState.AuthInfo.ErrorInfo?.ErrorCode;
        CodeError = null;

        if (currentAuthError is AuthErrorCode code)
        {
            switch (code)
            {
                case AuthErrorCode.TwoFaInvalidCode:
                case AuthErrorCode.TwoFaExpiredCode:
                    // Normal flow is showing an error and allowing the user to re-enter code
                    TwoFABlockedReason = TwoFABlockedReason.None;
                    // Both codes have a mapped description, so the fallback text is used only when
                    // that resource is null.
                    CodeError = GetErrorReasonDescription(currentAuthError.Value) ?? defaultUnknownErrorMsg;
                    break;
                case AuthErrorCode.TwoFaMaxRetryAttemptsForCurrentMethod:
                case AuthErrorCode.TooManyLoginAttempts:
                    // Locked mode v1
                    // Disable entering of code, finally lock
                    CodeError = string.Empty;
                    TwoFABlockedReason = TwoFABlockedReason.TooManyFailedAttempts;

                    // Locks code entry and shows the reason as a notification instead of inline
                    // text.
                    _appNotificationService.ShowErrorNotification(GetErrorReasonDescription(currentAuthError.Value));
                    break;
                case AuthErrorCode.TwoFaEmailCodeRequestLimitReached:
                case AuthErrorCode.TwoFaSmsCodeRequestLimitReached:
                    // Locked mode v2
                    // Code request blocked, allow user to try 2FA again after the blocking time
                    CodeError = GetErrorReasonDescription(currentAuthError.Value);
                    TwoFABlockedReason = TwoFABlockedReason.None;
                    break;
                case AuthErrorCode.TwoFaEmailCurrentCodeAttemptsExhausted:
                    // Locked mode v3
                    CodeError = string.Empty;
                    TwoFABlockedReason = TwoFABlockedReason.CurrentCodeAttemptsExhausted;
                    break;
                case AuthErrorCode.TwoFaAllOtpExhausted:
                    // Locked mode v4
                    CodeError = string.Empty;
                    TwoFABlockedReason = TwoFABlockedReason.AllOtpExhausted;
                    break;
                // TwoFABlockedReason is left as it was; only a notification with the fallback text
                // is shown.
                case AuthErrorCode.Unexpected:
                    // Unexpected error
                    CodeError = string.Empty;
                    _appNotificationService.ShowErrorNotification(defaultUnknownErrorMsg);
                    break;
            }
        }

        CalculateAlternateTwoFaType();
    }

    /// <summary>
    /// Codes without a mapping return null. Callers that use ?? then substitute their fallback
    /// text.
    /// </summary>
    private string? GetErrorReasonDescription(AuthErrorCode reasonType) =>
        reasonType switch
        {
            AuthErrorCode.TwoFaInvalidCode => Resources.TwoFaViewIncorrectCodeText,
            AuthErrorCode.TwoFaExpiredCode => Resources.TwoFaCodeExpiredErrorText,
            AuthErrorCode.TwoFaMaxRetryAttemptsForCurrentMethod => Resources.TwoFaTooManyIncorrectAttempts,
            AuthErrorCode.TooManyLoginAttempts => Resources.TwoFaTooManyIncorrectAttempts,
            AuthErrorCode.TwoFaEmailCodeRequestLimitReached => Resources.TwoFaTooManyCodeRequestsError,
            AuthErrorCode.TwoFaSmsCodeRequestLimitReached => Resources.TwoFaTooManyCodeRequestsError,
            _ => null,
        };
    
    /// <summary>
    /// Example: App view with [App, Sms] gives Sms. Sms view with [Email, Sms] gives Email. In Sms
    /// view, if the list holds neither App nor Email, the previous value is kept. AllOtpExhausted
    /// always yields None.
    /// </summary>
    private void CalculateAlternateTwoFaType()
    {
        if (TwoFABlockedReason == TwoFABlockedReason.AllOtpExhausted)
        {
            AlternateTwoFaType = AlternateTwoFaType.None;
            return;
        }

        if (ViewMode == TwoFaViewMode.App || ViewMode == TwoFaViewMode.Email)
        {
            if (CanFallbackToSms)
            {
                AlternateTwoFaType = AlternateTwoFaType.Sms;
            }
            else
            {
                AlternateTwoFaType = AlternateTwoFaType.None;
            }
        }
        else if (ViewMode == TwoFaViewMode.Sms)
        {
            if (_possibleTwoFaMethods.Contains(TwoFaViewMode.App))
            {
                AlternateTwoFaType = AlternateTwoFaType.App;
            }
            else if (_possibleTwoFaMethods.Contains(TwoFaViewMode.Email))
            {
                AlternateTwoFaType = AlternateTwoFaType.Email;
            }
        }
        else
        {
            AlternateTwoFaType = AlternateTwoFaType.None;
        }
    }

    private Task GoBack() =>
        // always return to login menu
        _loginService.LogOut();

    /// <summary>
    /// The blocked reason is cleared first so the new method starts unlocked. The method chosen is
    /// the first listed one that differs from the current view, so with [Email, Sms] repeated
    /// switches toggle between the two.
    /// </summary>
    private async Task SwitchToAlternateMethodAsync()
    {
        TwoFABlockedReason = TwoFABlockedReason.None;
        var method = _possibleTwoFaMethods.First(m => m != ViewMode);
        ViewMode = method;
        
        if (ViewMode != TwoFaViewMode.App)
        {
            // Switching to SMS or email requests a code at once, which also starts that command's
            // cooldown. App codes are never requested.
            await RequestCodeAsync();
        }

        // Recomputed after the switch so the alternate method points back to the one just left.
        CalculateAlternateTwoFaType();
    }

    /// <summary>
    /// Enabled while an alternate method exists and not all one-time codes are exhausted.
    /// </summary>
    private IObservable<bool> CanSwitchToAlternateMethod() =>
        this.WhenAnyValue(
            x => x.AlternateTwoFaType,
            x => x.TwoFABlockedReason,
            (alternateType, blockedReason) =>
                AlternateTwoFaType != AlternateTwoFaType.None &&
                blockedReason != TwoFABlockedReason.AllOtpExhausted);
}
