/*
 * Subscribes to shutdown flush requests in its constructor. It answers each request by adding the
 * current file tree's idle task to the event's task list, so whoever raised the event can wait for
 * pending tree work. Without a login scope, or on any error, nothing is added.
 */
using IxraRia.Application.Events;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services;

public sealed class DriveShutdownFlushHandler
{
    private readonly IEventBus _eventBus;
    private readonly IFileTreeAccessor _fileTreeAccessor;
    private readonly ILogger _logger;

    public DriveShutdownFlushHandler(IEventBus eventBus, IFileTreeAccessor fileTreeAccessor)
    {
        _eventBus = eventBus;
        _fileTreeAccessor = fileTreeAccessor;
        _logger = LogManager.GetLogger();

        _eventBus.Subscribe<ShutdownFlushRequestedEvent>(OnFlushRequested);
    }

    private void OnFlushRequested(ShutdownFlushRequestedEvent ev)
    {
        try
        {
            if (!_fileTreeAccessor.TryGetCurrent(out var fileTree))
            {
                _logger.Debug("No login scope: no file tree to flush on shutdown");
                return;
            }

            // The task is added, not awaited, so the handler returns at once.
            ev.FlushTasks.Add(fileTree.WhenIdleAsync());
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to register file tree flush task on shutdown");
        }
    }
}
