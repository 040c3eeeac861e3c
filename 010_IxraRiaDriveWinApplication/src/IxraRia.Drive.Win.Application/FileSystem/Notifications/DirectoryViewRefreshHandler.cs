/*
 * Subscribes to the income-sync service's directory-change event on construction and forwards each
 * event's changes to the view notifier. Dispose detaches the handler, and forwarding continues
 * until it is called.
 */
using System;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Win.Application.FileSystem.Notifications;

/// <summary>
/// Forwards the income-sync refreshes of the visible directories to the shell view.
/// </summary>
public sealed class DirectoryViewRefreshHandler : IDisposable
{
    private readonly IIncomeSyncService _incomeSync;
    private readonly IDriveViewNotifier _notifier;
    
    private readonly ILogger _logger
        = LogManager.GetLogger();

    public DirectoryViewRefreshHandler(
        IIncomeSyncService incomeSync,
        IDriveViewNotifier notifier)
    {
        _incomeSync = incomeSync;
        _notifier = notifier;

        // The event holds a reference to this instance for as long as the sync service lives,
        // unless Dispose unsubscribes.
        _incomeSync.DirectoryContentsChanged += OnDirectoryContentsChanged;
    }

    public void Dispose()
    {
        _incomeSync.DirectoryContentsChanged -= OnDirectoryContentsChanged;
    }

    private void OnDirectoryContentsChanged(
        object? sender,
        IxraRia.Drive.Application.Services.Sync.Income.ViewRefresh.DirectoryContentsChangedEventArgs eventArgs)
    {
        try
        {
            // A notifier failure is logged with the directory path and swallowed, so it never
            // reaches the code raising the sync event.
            _notifier.Announce(eventArgs.Changes);
        }
        catch (Exception ex)
        {
            _logger.Error(
                ex,
                "Failed to announce a directory refresh",
                eventArgs.Directory.Path);
        }
    }
}
