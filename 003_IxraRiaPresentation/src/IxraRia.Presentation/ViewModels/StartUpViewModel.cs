/*
 * Backs the start-up page by showing the initializer's state as a localized status line and, when
 * that state carries an error, a connection error message and hint. While the page is active,
 * progress events from the event bus drive the updates. The retry command asks the initializer to
 * continue after a failure.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Events;
using IxraRia.Application.Initialization;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Services;
using Avalonia.Threading;
using Avalonia.Controls;

namespace IxraRia.Presentation.ViewModels;

using System.Reactive.Threading.Tasks;

public class StartUpViewModel : GlobalPageViewModel, IActivatableViewModel
{
	private readonly IApplicationInitializer _initializer;
	private string _status;
	private string _errorMessage;
	private string _errorHint;
	private readonly ILogger _logger = LogManager.GetLogger();

	public ViewModelActivator Activator { get; } = new();

	public StartUpViewModel(IEventBus eventBus, IApplicationInitializer initializer)
	{
		_initializer = initializer;
		// The subscription lasts only while the page is active, and the state is read again on
		// each activation to pick up changes missed while unsubscribed.
		this.WhenActivated(disposables =>
		{
			eventBus.SubscribeListener<ApplicationInitProgressEvent>(OnApplicationInitProgress)
				.DisposeWith(disposables);
			InvalidateInitProgress(_initializer.State);
		});

		RetryCommand = ReactiveCommand.CreateFromTask(OnRetry);
		// First read, so the properties are filled before the first activation.
		InvalidateInitProgress(_initializer.State);
	}

	public override GlobalAppPageType GlobalPageType => GlobalAppPageType.StartUp;

	public string Status
	{
		get => _status;
		set => this.RaiseAndSetIfChanged(ref _status, value);
	}

	public string ErrorMessage
	{
		get => _errorMessage;
		set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
	}

	public string ErrorHint
	{
		get => _errorHint;
		set => this.RaiseAndSetIfChanged(ref _errorHint, value);
	}

	public ICommand RetryCommand { get; }

	private void OnApplicationInitProgress(ApplicationInitProgressEvent evt)
	{
		InvalidateInitProgress(evt.NewState);
	}

	private void InvalidateInitProgress(ApplicationInitStateInfo state)
	{
		SetErrorMessages(state.Error);
		// Default gives a null status. Every other state, including unlisted ones, maps to one of
		// a few texts, and several states share the initializing or finishing text.
		Status = state.Value switch
		{
			ApplicationInitState.Default => null,
			ApplicationInitState.TriggerServices => Resources.StartUpViewInitializingText,
			ApplicationInitState.InitNetworkStatus => Resources.StartUpViewInitializingText,
			ApplicationInitState.MigrateStorage => Resources.StartUpViewUpgradingStorageText,
			ApplicationInitState.InitClusterInfo => Resources.StartUpViewInitializingText,
			ApplicationInitState.CheckingForUpdates => Resources.StartUpViewCheckingForUpdatesText,
			ApplicationInitState.RestoreSession => Resources.StartUpViewConnectingToServerText,
			ApplicationInitState.InitRpc => Resources.StartUpViewFinishingText,
			ApplicationInitState.InitFinalizing => Resources.StartUpViewFinishingText,
			ApplicationInitState.InitFinished => Resources.StartUpViewFinishingText,
			_ => Resources.StartUpViewFinishingText
		};
	}

	private void SetErrorMessages(Exception ex)
	{
		if (ex == null)
		{
			ErrorMessage = null;
			ErrorHint = null;
			return;
		}

		// Every non-null error shows the same connection message and hint, whatever the exception
		// type.
		ErrorMessage = Resources.CouldNotConnectToLanneTecText;
		ErrorHint = Resources.CheckYourConnectionAndTryAgainText;
	}

	private async Task OnRetry()
	{
		try
		{
			ErrorMessage = null;
			ErrorHint = null;

			// The errors are cleared first, so no old message shows during the retry. Continue
			// runs on the thread pool. This method only logs exceptions, so any new error text
			// must come from a progress event.
			await Task.Run(() => _initializer.Continue(default));
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Failed to initialize application.");
		}
	}
}
