using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// Decides when an expanded directory gets re-enumerated, without a user action.
/// The explorer enumerates a directory only when it is expanded, so this is the
/// remote backstop for anything the cursor did not deliver. Above the
/// decision-relevant size the backstop keeps
/// independent opposing scopes for a volatile location and the older missed-
/// magnet tail. Lower-volume directories use one missed-magnet scope; a
/// volatile location remains volatile whenever its volume is clearly higher.
/// The strongest scope currently due wakes the worker.
/// </summary>
public interface IDirectoryResyncScheduler
{
    /// <summary>
    /// Registers (or re-registers) the directory for due re-enumerations.
    /// </summary>
    void Schedule(DirectoryNode directory);

    /// <summary>
    /// Acknowledges that the directory was just enumerated, restarting its
    /// intervals from now.
    /// </summary>
    void MarkEnumerated(DirectoryNode directory);

    /// <summary>
    /// Begins waking the worker for due re-enumerations.
    /// </summary>
    void Start();

    /// <summary>
    /// Counterpart to Start: ends waking the worker for due re-enumerations. The interface offers
    /// no way to unschedule a single directory.
    /// </summary>
    void Stop();
}
