/*
 * Lets a user with several possible firms pick one to finish signing in. The firm list is built
 * once in the constructor from the firm info service, and each entry carries its login date for
 * that firm. Applying the selection asks the login service to continue with the chosen firm id. A
 * refusal either leaves the flow to the two-factor step or logs the user out. Errors are shown as
 * notifications.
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
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Exceptions;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Services;


namespace IxraRia.Presentation.ViewModels;

class SelectFirmViewModel : GlobalPageViewModel
{
    private readonly IAppStateController _appStateController;
    private readonly ILoginService _loginService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly ILogger _logger;

    private FirmViewModel? _selectedFirm;
    private List<FirmViewModel> _firms = new List<FirmViewModel>();
    /// <summary>
    /// Starts true and is set false at the end of the constructor, so a change notification is
    /// raised once the view model is built.
    /// </summary>
    private bool _hasValidationErrors = true;

    public SelectFirmViewModel(IAppStateController appStateController,  ILoginService loginService, IFirmInfoService firmInfoService, IAppNotificationService appNotificationService)
    {
        _appStateController = appStateController;
        _loginService = loginService;
        _appNotificationService = appNotificationService;
        _logger = LogManager.GetLogger();
        // With no possible firms the list stays empty and nothing can be applied.
        if (firmInfoService.PossibleFirms is not null)
        {
            Firms = firmInfoService.PossibleFirms.Select(f => new FirmViewModel(f.Id, f.Name, firmInfoService.GetFirmLoginDate(f.Id))).ToList();
        }

        ApplySelectionCommand = ReactiveCommand.CreateFromTask(ApplySelection, CanApply());
        GoBackCommand = ReactiveCommand.CreateFromTask(GoBack);
        HasValidationErrors = false;
    }

    public override GlobalAppPageType GlobalPageType => GlobalAppPageType.FirmSelection;

    public IReactiveCommand ApplySelectionCommand { get; }

    public ICommand GoBackCommand { get; }

    public FirmViewModel? SelectedFirm
    {
        get => _selectedFirm;
        set
        {
            // Every selection change re-runs validation, so clearing the selection turns
            // HasValidationErrors back on.
            this.RaiseAndSetIfChanged(ref _selectedFirm, value);
            Validate();
        }
    }

    public List<FirmViewModel> Firms
    {
        get => _firms;
        set => this.RaiseAndSetIfChanged(ref _firms, value);
    }

    public bool HasValidationErrors
    {
        get => _hasValidationErrors;
        set
        {
            if (_hasValidationErrors != value)
            {
                this.RaiseAndSetIfChanged(ref _hasValidationErrors, value);
            }
        }
    }

    public bool Validate()
    {
        // The only rule is that a firm must be selected.
        HasValidationErrors = SelectedFirm is null;
        return !HasValidationErrors;
    }

    private IObservable<bool> CanApply()
    {
        // Yields true whenever a firm is selected, enabling the apply command.
        return this.WhenAnyValue(x => x.SelectedFirm, x => x.SelectedFirm, (firm, _) => firm is not null);
    }

    private async Task ApplySelection()
    {
        // Validation errors end the command silently, without a notification.
        if (HasValidationErrors)
        {
            return;
        }

        try
        {
            if (SelectedFirm is null)
            {
                throw new InvalidOperationException("Firm is not selected");
            }

            var result = await _loginService.ContinueLoginWithFirmId(SelectedFirm.Id).ConfigureAwait(false);
            if (!result)
            {
                // A refusal that only asks for a two-factor code leaves the flow to that step; any
                // other refusal logs the user out.
                if (_appStateController.CurrentState.AuthInfo is LoggedOutAuthInfo { Status: LoggedOutStatus.TwoFaRequired })
                {
                    return;
                }
                await GoBack().ConfigureAwait(false);
            }
        }
        catch (AuthorizationException authEx)
        {
            // Authorization failures show the server's message when there is one, otherwise the
            // generic selection failure text.
            _logger.Warn(authEx, $"Authorization error while selecting a firm: {authEx.AuthErrorCode}, {authEx.AuthErrorMessage}");
            _appNotificationService.ShowErrorNotification(authEx.AuthErrorMessage ?? Resources.SelectFirmFailedMessage);
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, "Failed to select firm.");
            _appNotificationService.ShowErrorNotification(Resources.SelectFirmFailedMessage);
        }
    }

    /// <summary>
    /// Going back from this page means abandoning the sign-in, so it logs out rather than
    /// navigating.
    /// </summary>
    private Task GoBack()
    {
        return _loginService.LogOut();
    }
}
