using ReactiveUI;
using IxraRia.Application.Interfaces;
using IxraRia.Presentation.Data;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.ViewModels;

/// <summary>
/// The main window's view model: the global page that the application state calls for, and the signed-in user
/// that the pages of the main view show.
/// </summary>
public class ApplicationViewModel : ViewModelBase
{
    private readonly ILoginService _loginService;
    private GlobalPageViewModel? _currentPage;

    public ApplicationViewModel(INavigationService presentationStateService, ILoginService loginService)
    {
        PresentationStateService = presentationStateService;
        _loginService = loginService;

        PresentationStateService.PresentationStateChanged += UpdateCurrentPage;
        UpdateCurrentPage();
    }

    /// <summary>
    /// The signed-in user, taken from the login when the main view is shown.
    /// </summary>
    public static LoggedInUserInfo LoggedInUserInfo { get; private set; }

    public INavigationService PresentationStateService { get; }

    public GlobalPageViewModel? CurrentPage
    {
        get => _currentPage;
        private set => this.RaiseAndSetIfChanged(ref _currentPage, value);
    }

    private void UpdateCurrentPage()
    {
        // The user is taken before the main view's pages are built, since they show it.
        if (PresentationStateService.GetGlobalPageType() == GlobalAppPageType.Main)
        {
            LoggedInUserInfo = LoggedInUserInfo.Create(_loginService);
        }

        CurrentPage = PresentationStateService.GetGlobalPage();
    }
}
