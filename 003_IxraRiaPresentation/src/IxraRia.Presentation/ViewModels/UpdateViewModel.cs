/*
 * Drives the update page from a shared update attempt, turning its state into display text, flags
 * and a command. While the view is active, the view model listens to the attempt's StateChanged
 * event and re-raises change notifications for the properties derived from its state. The listener
 * is removed on deactivation and refreshed once on each activation. Before display, an automatic
 * attempt is started once, and the command lets the user start one, but only when self-install is
 * enabled.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services.Update;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.ViewModels;

public class UpdateViewModel : GlobalPageViewModel, IActivatableViewModel {
    private readonly IUpdateAttempt _attempt;
    private readonly IUpdateService _updateService;

    public ViewModelActivator Activator { get; } = new();

    public UpdateViewModel(IUpdateAttempt attempt, IUpdateService updateService) {
        _attempt = attempt;
        _updateService = updateService;

        this.WhenActivated(disposables => {
            _attempt.StateChanged += OnAttemptStateChanged;
            Disposable
                .Create(() => _attempt.StateChanged -= OnAttemptStateChanged)
                .DisposeWith(disposables);
            // Refresh at once so the view shows any state change that happened while the handler
            // was detached.
            OnAttemptStateChanged();
        });

        // The can-execute value is re-evaluated only when IsUpdating changes, and CanUpdate is
        // read at that moment rather than observed.
        UpdateCommand = ReactiveCommand.CreateFromTask(
            () => _attempt.RunAsync(UpdateTrigger.UserRequested),
            this.WhenAnyValue(viewModel => viewModel.IsUpdating)
                .Select(updating => !updating && CanUpdate));
    }

    public override GlobalAppPageType GlobalPageType => GlobalAppPageType.Update;
    public ICommand UpdateCommand { get; }
    public bool CanUpdate => _updateService.IsSelfInstallEnabled;
    public string HeaderText => CanUpdate ? Resources.UpdateViewHeader : Resources.UpdateViewManagedHeader;
    public bool IsUpdating => _attempt.State == UpdateAttemptState.Updating;
    public bool HasFailed => _attempt.State == UpdateAttemptState.Failed;
    public bool NeedsManualInstall => _attempt.State == UpdateAttemptState.NeedsManualInstall;

    public string StatusText {
        get {
            // When self-install is disabled, the managed text wins over every attempt state,
            // including Updating or Failed.
            if (!CanUpdate) return Resources.UpdateViewManagedText;

            return _attempt.State switch {
                UpdateAttemptState.Updating => Resources.UpdateViewInstallingText,
                UpdateAttemptState.NeedsManualInstall => Resources.UpdateViewManualInstallText,
                UpdateAttemptState.Failed => Resources.UpdateViewFailedText,
                _ => Resources.UpdateViewPromoText
            };
        }
    }

    public override void UpdateDataBeforeDisplay() {
        // An automatic attempt is skipped entirely when self-install is disabled.
        if (!CanUpdate) return;

        _attempt.StartAutomaticOnce();
    }

    /// <summary>
    /// These properties are computed from _attempt.State and have no backing field, so
    /// notifications must be raised by hand; CanUpdate and HeaderText depend on the service, not
    /// the attempt, and are not raised here.
    /// </summary>
    private void OnAttemptStateChanged() {
        this.RaisePropertyChanged(nameof(IsUpdating));
        this.RaisePropertyChanged(nameof(HasFailed));
        this.RaisePropertyChanged(nameof(NeedsManualInstall));
        this.RaisePropertyChanged(nameof(StatusText));
    }
}
