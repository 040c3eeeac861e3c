using IxraRia.Application.Events;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Answers <see cref="ShutdownFlushRequestedEvent"/> with the current login scope's upload history task
/// (<see cref="IUploadHistoryService.WhenIdleAsync"/>), so the application shutdown waits for the writes
/// already queued before the data file is flushed.
/// </summary>
public sealed class UploadsShutdownFlushHandler
{
	private readonly IEventBus _eventBus;
	private readonly IUploadHistoryServiceAccessor _uploadHistoryServiceAccessor;
	private readonly ILogger _logger = LogManager.GetLogger();

	public UploadsShutdownFlushHandler(IEventBus eventBus,
		IUploadHistoryServiceAccessor uploadHistoryServiceAccessor)
	{
		_eventBus = eventBus;
		_uploadHistoryServiceAccessor = uploadHistoryServiceAccessor;

		// Constructing the handler is what registers it; an instance created after the event is
		// published adds nothing.
		_eventBus.Subscribe<ShutdownFlushRequestedEvent>(OnFlushRequested);
	}

	private void OnFlushRequested(ShutdownFlushRequestedEvent ev)
	{
		try
		{
			// Without a login scope no task is added, so shutdown does not wait on any upload
			// history.
			if (!_uploadHistoryServiceAccessor.TryGetCurrent(out var uploadHistoryService))
			{
				_logger.Debug("No login scope: no upload history to flush on shutdown");
				return;
			}

			// The task is only added, not awaited; the publisher of the event does the waiting.
			ev.FlushTasks.Add(uploadHistoryService.WhenIdleAsync());
		}
		catch (Exception e)
		{
			// Errors are logged rather than thrown back into the event publish.
			_logger.Error(e, "Failed to register upload history flush task on shutdown");
		}
	}
}
