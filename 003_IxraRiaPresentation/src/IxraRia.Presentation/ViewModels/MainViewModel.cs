/*
 * Backs the main shell: it exposes the navigated content page, back and log-out commands, and the
 * paused-session state with resume and terminate actions. This class holds none of that state
 * itself; the navigation service and the session-pause state own it. While the view is active,
 * this class only forwards their change events as property-change notifications.
 */
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using IxraRia.Application.Interfaces;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.ViewModels;

public class MainViewModel : GlobalPageViewModel, IActivatableViewModel
{
    private readonly ILoginService _loginService;
    private readonly ISessionPauseService _sessionPauseService;
    private readonly INavigationService _navigationService;
    private readonly ISessionPauseState _sessionPauseState;

    public ViewModelActivator Activator { get; } = new();

    public MainViewModel(
        ILoginService loginService,
        ISessionPauseService sessionPauseService,
        INavigationService navigationService,
        ISessionPauseState sessionPauseState)
    {
        _loginService = loginService;
        _sessionPauseService = sessionPauseService;
        _navigationService = navigationService;
        _sessionPauseState = sessionPauseState;
        LogOutCommand = ReactiveCommand.CreateFromTask(LogOut);
        GoBackCommand = ReactiveCommand.Create(_navigationService.GoToPreviousPage);
        TerminatePausedSessionCommand = ReactiveCommand.CreateFromTask(TerminatePausedSessionAsync);
        ResumeSessionCommand = ReactiveCommand.CreateFromTask(_sessionPauseState.ResumeAsync);

        // Handlers are attached only while active. Each is then called once so the view picks up
        // changes that happened while it was inactive.
        this.WhenActivated(disposables =>
        {
            _navigationService.MainViewContentChanged += OnMainViewContentChanged;
            Disposable.Create(() => _navigationService.MainViewContentChanged -= OnMainViewContentChanged).DisposeWith(disposables);

            _sessionPauseState.IsPausedChanged += OnIsPausedChanged;
            Disposable.Create(() => _sessionPauseState.IsPausedChanged -= OnIsPausedChanged).DisposeWith(disposables);

            OnMainViewContentChanged();
            OnIsPausedChanged();
        });
    }

    public override GlobalAppPageType GlobalPageType => GlobalAppPageType.Main;

    public ICommand LogOutCommand { get; }

    public ICommand TerminatePausedSessionCommand { get; }

    public ICommand GoBackCommand { get; }

    public ICommand ResumeSessionCommand { get; }

    public ViewModelBase? CurrentPage => _navigationService.CurrentMainContent;

    /// <summary>
    /// Back is offered only with more than one page on the stack, and when the current page is not
    /// an IPageView or its ShowBack is null or true. For example, depth 2 with ShowBack false gives
    /// false.
    /// </summary>
    public bool CanGoBack => _navigationService.NavigationDepth > 1 &&
                             (CurrentPage as IPageView)?.ShowBack is null or true;

    public bool IsPaused => _sessionPauseState.IsPaused;

    /// <summary>
    /// CanGoBack depends on the current page, so both notifications must be raised together.
    /// </summary>
    private void OnMainViewContentChanged()
    {
        this.RaisePropertyChanged(nameof(CurrentPage));
        this.RaisePropertyChanged(nameof(CanGoBack));
    }

    private void OnIsPausedChanged()
    {
        this.RaisePropertyChanged(nameof(IsPaused));
    }

    private Task LogOut()
    {
        return _loginService.LogOut();
    }

    private Task TerminatePausedSessionAsync()
    {
        return _sessionPauseService.TerminatePausedSession();
    }
}
