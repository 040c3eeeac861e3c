/*
 * Backs the settings page with preference toggles that save through the settings service, a
 * launch-on-startup switch kept in line with the autostart service, and commands to log out, quit
 * and install an update. The constructor builds the commands and loads the preferences once into
 * an object that every preference setter changes and saves whole. It also starts an update check
 * whose result turns on the update command. Quitting publishes an event on the event bus.
 */
namespace IxraRia.Presentation.ViewModels;

using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using static IxraRia.Application.ApplicationContext;
using IxraRia.Application.Events;
using IxraRia.Application.Services.Update;
using IxraRia.Application.Interfaces;
using IxraRia.Presentation.Services.Dialog;
using IxraRia.Presentation.Data;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Services;
using Avalonia.Interactivity;
using System.Linq.Expressions;
using IxraRia.Common.EventBus;
using IxraRia.Configuration;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;

public class SettingsViewModel : ViewModelBase, IActivatableViewModel
{
	private readonly UserPreferences _userPreferences;
	private readonly IUserSettingsService _userSettingsService;
	private readonly ILoginService _loginService;
	private readonly IUpdateService _updateService;
	private readonly ISessionUpdateCheck _sessionUpdateCheck;
	private readonly IEventBus _eventBus;
	private readonly IAutostartService _autostartService;
	private readonly IDispatcher _dispatcher;
	private readonly ILogger _logger = LogManager.GetLogger();

	private bool _updateExists;
	private bool _launchOnStartup;

	public ViewModelActivator Activator { get; } = new();

	public SettingsViewModel(
		IUserSettingsService userSettingsService,
		ILoginService loginService,
		IUpdateService updateService,
		ISessionUpdateCheck sessionUpdateCheck,
		IEventBus eventBus,
		IAutostartService autostartService,
		IDispatcher dispatcher)
	{
		_userSettingsService = userSettingsService;
		_loginService = loginService;
		_updateService = updateService;
		_sessionUpdateCheck = sessionUpdateCheck;
		_eventBus = eventBus;
		_autostartService = autostartService;
		_dispatcher = dispatcher;
		// Read here so the first binding sees the current autostart state; each activation reads
		// it again.
		_launchOnStartup = autostartService.IsEnabled;

		// The update command is enabled only while UpdateExists is true, and follows it as it
		// changes.
		var updateCanExecute = this.WhenAnyValue(x => x.UpdateExists).Select(u => u);
		UpdateCommand = ReactiveCommand.CreateFromTask(Update, updateCanExecute);
		QuitCommand = ReactiveCommand.Create(Quit);

		LogOutCommand = ReactiveCommand.CreateFromTask(LogOut);

		// Loaded once; each preference setter below changes this same object and saves it whole.
		_userPreferences = userSettingsService.GetUserPreferences();

		AppVersionText = ApplicationInfo.StaticAppInfo.AppTitleWithVersion;
		// Reads the autostart state again on each activation, so the page shows what the autostart
		// service reports every time it is shown.
		this.WhenActivated((CompositeDisposable _) =>
		{
			RefreshLaunchOnStartup();
		});

		// Started without awaiting, so the constructor returns before the check finishes;
		// UpdateExists turns true later if an update is needed.
		ShowAvailableUpdateAsync();
	}

	public ICommand QuitCommand { get; }

	public ICommand LogOutCommand { get; }

	public ICommand UpdateCommand { get; }

	public string AppVersionText { get; }

	public bool InformClientsAboutUpload
	{
		get => _userPreferences.InformClientsAboutUpload;
		set
		{
			_userPreferences.InformClientsAboutUpload = value;
			_userSettingsService.SetUserPreferences(_userPreferences);
		}
	}

	public bool ShowArchivedAccounts
	{
		get => _userPreferences.ShowArchivedAccounts;
		set
		{
			_userPreferences.ShowArchivedAccounts = value;
			_userSettingsService.SetUserPreferences(_userPreferences);
		}
	}

	public bool PrintDocumentsAsImages
	{
		get => _userPreferences.PrintDocumentsAsImages;
		set
		{
			_userPreferences.PrintDocumentsAsImages = value;
			_userSettingsService.SetUserPreferences(_userPreferences);
		}
	}

	public bool LaunchOnStartup
	{
		get => _launchOnStartup;
		set
		{
			// The field is set before the service applies the change. The posted refresh then
			// reads IsEnabled again, so the toggle falls back if the change did not take effect.
			this.RaiseAndSetIfChanged(ref _launchOnStartup, value);
			_autostartService.SetEnabled(value);
			_dispatcher.Post(RefreshLaunchOnStartup);
		}
	}

	public bool IsLaunchOnStartupAvailable => _autostartService.IsSupported;

	public bool IsUpdateManaged => !_updateService.IsSelfInstallEnabled;

	public bool UpdateExists
	{
		get => _updateExists;
		private set => this.RaiseAndSetIfChanged(ref _updateExists, value);
	}

	public LoggedInUserInfo UserInfo => ApplicationViewModel.LoggedInUserInfo;

	private Task LogOut()
	{
		return _loginService.LogOut();
	}

	private void Quit()
	{
		_eventBus.Publish(new QuitAppEvent());
	}

	private async Task ShowAvailableUpdateAsync()
	{
		var isUpdateRequired = await _sessionUpdateCheck.IsUpdateRequiredAsync();
		// An update is offered here only when self-install is enabled; otherwise IsUpdateManaged
		// is true and the update command stays disabled.
		UpdateExists = isUpdateRequired && _updateService.IsSelfInstallEnabled;
	}

	private void RefreshLaunchOnStartup()
	{
		_launchOnStartup = _autostartService.IsEnabled;
		this.RaisePropertyChanged(nameof(LaunchOnStartup));
	}

	private async Task Update()
	{
		try
		{
			// Nothing is installed unless the user confirms. Any failure in the dialog or the
			// restart is logged and swallowed, so the command itself does not fault.
			var confirm = await DialogService.ShowConfirmation(
				Resources.UpdateAvailableDialogTitle,
				Resources.UpdateAvailableDialogMessage,
				Resources.UpdateAvailableDialogOkText);

			if (confirm)
			{
				await _updateService.RestartAndUpdate(UpdateTrigger.UserRequested);
			}
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Failed to update application");
		}
	}
}
