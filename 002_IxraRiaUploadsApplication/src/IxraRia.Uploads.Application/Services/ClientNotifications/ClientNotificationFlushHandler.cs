/*
 * Hooks log-out and shutdown flush requests so that, unless the session is paused, the current
 * login scope's notification queue is sent and that task is added to the event's FlushTasks for
 * the raiser to await.
 */
using System;
using IxraRia.Application.ApplicationState;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Application.Events;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.Services.ClientNotifications;

public sealed class ClientNotificationFlushHandler
{
	private readonly Common.Logging.ILogger _logger = LogManager.GetLogger();

	private readonly IAppStateProvider _appState;

	private readonly IClientNotificationQueueAccessor _queueAccessor;

	public ClientNotificationFlushHandler(IEventBus eventBus, IAppStateProvider appState, IClientNotificationQueueAccessor queueAccessor)
	{
		_appState = appState;
		_queueAccessor = queueAccessor;
		// Both events go to one handler, so each kind of flush queues the send the same way.
		eventBus.Subscribe<LogOutFlushRequestedEvent>(AddSendAllBeforeClosing);
		eventBus.Subscribe<ShutdownFlushRequestedEvent>(AddSendAllBeforeClosing);
	}

	private void AddSendAllBeforeClosing(FlushRequestedEvent flushRequested)
	{
		if (_appState.CurrentState.Lifecycle == AppLifecycleState.Paused)
		{
			_logger.Info("Client notifications stay queued: the session is paused");
			return;
		}
		try
		{
			if (!_queueAccessor.TryGetCurrent(out var queue))
			{
				_logger.Debug("No login scope: no client notification queue to send");
				return;
			}
			flushRequested.FlushTasks.Add(queue.SendAllBeforeClosingAsync());
		}
		catch (Exception exception)
		{
			// Errors thrown while finding the queue or starting the send are logged and swallowed;
			// a fault inside the returned task reaches only whoever awaits FlushTasks.
			_logger.Error(exception, "Failed to send the queued client notifications");
		}
	}
}
