/*
 * Keeps two levels of pages for the UI: a global page picked from the app lifecycle and auth
 * state, and a stack of main-content pages shown inside it. App state changes are forwarded
 * through the dispatcher as PresentationStateChanged. GetGlobalPage then maps the current state to
 * a page type and adjusts the stack: it is emptied on shutdown or logout and seeded with the home
 * page on login. It also reuses the cached global page while the page type is unchanged.
 * Navigation calls push, raise or pop stack entries and raise MainViewContentChanged, and pages
 * that implement IClosablePage are closed once they are removed.
 */
using System;
using System.Collections.Generic;
using IxraRia.Application.ApplicationState;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Services;

/// <summary>
/// This service is the presentation layer's required service for switching between pages.
/// </summary>
public class PresentationNavigationService : INavigationService
{
    /// <summary>
    /// The top of the stack is the page shown as main content; the bottom entry is the root page,
    /// which GoToPreviousPage never pops.
    /// </summary>
    readonly Stack<ViewModelBase> _navigationStack;
    readonly IAppStateController _appStateController;
    readonly IDispatcher _dispatcher;
    readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// Holds the global page last returned by GetGlobalPage; ResolvePage reuses it while the page
    /// type stays the same, so repeated state changes do not create new view models.
    /// </summary>
    GlobalPageViewModel? _currentGlobalPage;

    public PresentationNavigationService(IDispatcher? dispatcher = null)
    {
        //don't use ServiceResolver. The attempt to resolve HomePageViewModel would result in Get<PresentationNavigationService>() being changed again.
        _appStateController = ServiceContainer.Get<IAppStateController>();
        _dispatcher = dispatcher ?? new AvaloniaDispatcher();
        _navigationStack = new Stack<ViewModelBase>();

        // The handler can run on whichever thread raises StateChanged, which is why
        // OnApplicationState_Changed moves its work onto the dispatcher.
        _appStateController.StateChanged += OnApplicationState_Changed;
    }

    #region INavigationService implementation.

    public event Action? PresentationStateChanged;

    public event Action? MainViewContentChanged;

    /// <summary>
    /// Returns null while the stack is empty, for example before login or after a shutdown or
    /// logout has cleared it.
    /// </summary>
    public ViewModelBase? CurrentMainContent => _navigationStack.Count == 0 ? null : _navigationStack.Peek();

    public int NavigationDepth => _navigationStack.Count;

    public void GoToUploads(params IxraRia.Uploads.Application.Interfaces.IUploadSource[] uploadSources)
    {
        // The stack lookup and change both run through the dispatcher.
        _dispatcher.Invoke(() =>
        {
            ViewModels.MultiFileUpload.MultiFileUploadPageViewModel? uploadsPage = FindOpenPage<ViewModels.MultiFileUpload.MultiFileUploadPageViewModel>();

            // An uploads page already open anywhere in the stack gets the new sources and is moved
            // to the top, so a second uploads page is not pushed.
            if (uploadsPage is not null)
            {
                uploadsPage.AddUploads(uploadSources);
                RaisePage(uploadsPage);
            }
            else
            {
                var viewModel = ServiceContainer.Get<ViewModels.MultiFileUpload.MultiFileUploadPageViewModel>();
                viewModel.AddUploads(uploadSources);
                PushPage(viewModel);
            }
        });
    }

    public void GoToEditPage(ViewModels.UploadsHistory.FinishedUploadViewModel finishedUploadViewModel)
    {
        // The edit page is reused only when it is already on top; otherwise a new one is resolved
        // and pushed, and in both cases its FinishedUpload is replaced.
        var editPageViewModel = ShowPage<EditPageViewModel>();
        editPageViewModel.FinishedUpload = finishedUploadViewModel;
    }

    public void GoToSettings()
    {
        ShowPage<SettingsViewModel>();
    }

    public void GoToPreviousPage()
    {
        // At least one page must stay, so with a single page on the stack this does nothing.
        if (_navigationStack.Count > 1)
        {
            var previousPage = _navigationStack.Pop();
            // Listeners see the new top before the popped page is closed.
            MainViewContentChanged?.Invoke();
            Close(previousPage);
        }
    }

    #endregion

    #region IGlobalPageProvider implementation

    public GlobalPageViewModel GetGlobalPage()
    {
        var state = _appStateController.CurrentState;
        var authInfo = state.AuthInfo;
        // The page type is worked out from the state before the stack is touched.
        var pageType = GetPageTypeFor(state);

        if (state.Lifecycle == AppLifecycleState.ShuttingDown)
        {
            // Shutdown and logout both empty the stack and close its pages, while a NotDefined
            // auth state leaves the stack as it is.
            ClearNavigationStack();
        }
        else
        {
            if (authInfo.State == AuthState.LoggedIn)
            {
                SetInitialLoggedInContent();
            }
            else if (authInfo.State == AuthState.LoggedOut && authInfo is LoggedOutAuthInfo)
            {
                ClearNavigationStack();
            }
        }

        var page = ResolvePage(pageType);
        _currentGlobalPage = page;
        // UpdateDataBeforeDisplay runs on every call, including when the cached page is returned
        // again.
        page.UpdateDataBeforeDisplay();
        return page;
    }

    public GlobalAppPageType GetGlobalPageType()
    {
        return GetPageTypeFor(_appStateController.CurrentState);
    }

    static GlobalAppPageType GetPageTypeFor(AppState state)
    {
        // Shutdown takes precedence over any auth state. LoggedOut without a LoggedOutAuthInfo, or
        // with an unlisted status, falls back to StartUp.
        if (state.Lifecycle == AppLifecycleState.ShuttingDown)
            return GlobalAppPageType.ShuttingDown;

        var authInfo = state.AuthInfo;

        if (authInfo.State == AuthState.NotDefined)
            return GlobalAppPageType.StartUp;

        if (authInfo.State == AuthState.LoggedIn)
            return GlobalAppPageType.Main;

        if (authInfo.State == AuthState.LoggedOut && authInfo is LoggedOutAuthInfo loggedOutAuthInfo)
        {
            return loggedOutAuthInfo.Status switch
            {
                LoggedOutStatus.Idle => GlobalAppPageType.Login,
                LoggedOutStatus.UpdateRequired => GlobalAppPageType.Update,
                LoggedOutStatus.TwoFaRequired => GlobalAppPageType.TwoFa,
                LoggedOutStatus.FirmNameRequired => GlobalAppPageType.FirmSelection,
                _ => GlobalAppPageType.StartUp
            };
        }

        return GlobalAppPageType.StartUp;
    }

    /// <summary>
    /// Only pages that implement IClosablePage are closed; null and other pages are ignored.
    /// </summary>
    static void Close(ViewModelBase? page)
    {
        (page as IClosablePage)?.Close();
    }

    GlobalPageViewModel ResolvePage(GlobalAppPageType pageType) =>
        pageType switch
        {
            GlobalAppPageType.ShuttingDown => ResolvePage<ShuttingDownViewModel>(),
            GlobalAppPageType.Main => ResolvePage<MainViewModel>(),
            GlobalAppPageType.Login => ResolvePage<LoginViewModel>(),
            GlobalAppPageType.Update => ResolvePage<UpdateViewModel>(),
            GlobalAppPageType.TwoFa => ResolvePage<ViewModels.TwoFa.TwoFactorViewModel>(),
            GlobalAppPageType.FirmSelection => ResolvePage<SelectFirmViewModel>(),
            _ => ResolvePage<StartUpViewModel>()
        };

    private GlobalPageViewModel ResolvePage<TViewModel>()
        where TViewModel : GlobalPageViewModel
    {
        // For example, two calls in the Login state return the same LoginViewModel, while
        // switching to Main resolves a new MainViewModel.
        if (_currentGlobalPage is TViewModel)
            return _currentGlobalPage;

        return ServiceContainer.Get<TViewModel>();
    }

    #endregion

    #region Internal helper methods.

    private TPage ShowPage<TPage>() where TPage : ViewModelBase
    {
        // Only the top page counts: a TPage lower in the stack is not reused, and a new one is
        // pushed above it.
        if (CurrentMainContent is TPage matchingPage)
            return matchingPage;

        var viewModel = ServiceContainer.Get<TPage>();
        PushPage(viewModel);
        return viewModel;
    }

    void PushPage(ViewModelBase page)
    {
        _navigationStack.Push(page);
        MainViewContentChanged?.Invoke();
    }

    TPage? FindOpenPage<TPage>() where TPage : ViewModelBase
    {
        // Enumerating a Stack goes from top to bottom, so the topmost match is returned.
        foreach (var possiblePage in _navigationStack)
        {
            if (possiblePage is TPage match)
                return match;
        }

        return null;
    }

    void RaisePage(ViewModelBase page)
    {
        // If the page is already on top, nothing is reordered and no event is raised.
        if (CurrentMainContent == page) return;
        //must be done in O(n) time, not O(n^2) time
        var copy = _navigationStack.ToArray();
        _navigationStack.Clear();
        // ToArray lists entries top first, so walking it backwards pushes them again bottom first
        // and keeps their order without the page. For example, bottom-to-top A,B,C raising A gives
        // copy [C,B,A], pushes B and then C, and then A, leaving B,C,A.
        for (int n = copy.Length - 1; n >= 0; n--)
        {
            if (copy[n] != page)
                _navigationStack.Push(copy[n]);
        }
        _navigationStack.Push(page);
        MainViewContentChanged?.Invoke();
    }

    void ClearNavigationStack()
    {
        // An empty stack raises no event.
        if (_navigationStack.Count > 0)
        {
            var copy = _navigationStack.ToArray();
            _navigationStack.Clear();
            // The event is raised with the stack already empty, before the removed pages are
            // closed.
            MainViewContentChanged?.Invoke();

            foreach (var page in copy)
            {
                Close(page);
            }
        }
    }

    void SetInitialLoggedInContent()
    {
        if (_navigationStack.Count == 0)
        {
            // ShowPage pushes the home page and raises MainViewContentChanged.
            var homePageViewModel = ShowPage<HomePageViewModel>();

            // InitAsync runs on the thread pool and is not awaited; a fault is only logged, and
            // the page stays on the stack.
            _ = System.Threading.Tasks.Task.Run(homePageViewModel.InitAsync)
                .ContinueWith(x =>
                {
                    if (x.IsFaulted)
                    {
                        _logger.Error(x.Exception!, "HomePageViewModel initialization failed.");
                    }
                });
        }
    }

    #endregion

    void OnApplicationState_Changed(object? sender, AppStateChangedEventArgs eventArgs)
    {
        // The event carries no state, so listeners read it again through GetGlobalPage or
        // GetGlobalPageType.
        _dispatcher.InvokeAsync(() =>
        {
            PresentationStateChanged?.Invoke();
        });
    }
}
