/*
 * Shows a status line while the application shuts down: the constructor subscribes to shutdown
 * progress, and each reported state is turned into a localized message, beginning with the
 * starting text.
 */
using System.Reactive;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Services;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Initialization;

namespace IxraRia.Presentation.ViewModels;

public class ShuttingDownViewModel : GlobalPageViewModel
{
	private string _status;
	public ShuttingDownViewModel(IShutdownProgress shutdownProgress)
	{
		Status = Resources.ShuttingDownViewStartingText;
		shutdownProgress.ShutdownProgress += OnShutdownProgress;
	}

	public override GlobalAppPageType GlobalPageType => GlobalAppPageType.ShuttingDown;

	public string Status
	{
		get => _status;
		set => this.RaiseAndSetIfChanged(ref _status, value);
	}

	public override void UpdateDataBeforeDisplay()
	{
		
	}

	private void OnShutdownProgress(ApplicationShutdownState shutdownState)
	{
		// Finished and any value not listed share the finishing text, so a new shutdown state
		// still shows a message.
		Status = shutdownState switch
		{
			ApplicationShutdownState.Start => Resources.ShuttingDownViewStartingText,
			ApplicationShutdownState.SavingData => Resources.ShuttingDownViewSavingDataText,
			ApplicationShutdownState.StoppingServices => Resources.ShuttingDownViewStoppingServicesText,
			ApplicationShutdownState.Finished => Resources.ShuttingDownViewFinishingText,
			_ => Resources.ShuttingDownViewFinishingText
		};
	}
}
