using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Instances come only from Success, SyncError or Outdated. Exactly one of PushResult,
/// ErrorSolution or IsOutdated is meaningful.
/// </summary>
public sealed class LocalChangeSyncCompletedEventArgs
{
    private PushResult? _pushResult;
    private ErrorSolution? _errorSolution;
    
    private LocalChangeSyncCompletedEventArgs(
        LocalChange originChange, 
        LocalChange? processedChange = null)
    {
        OriginChange = originChange;
        // Without a processed change, ProcessedChange is the origin change, so it is never null.
        ProcessedChange = processedChange ?? originChange;
    }

    /// <summary>
    /// LocalChange as it was sent from local file system.
    /// </summary>
    public LocalChange OriginChange { get; private set; }

    /// <summary>
    /// LocalChange as it was processed during sync. Can be different from origin change if the change was updated. LanneTec update could happen.
    /// New Document node could be created for example.
    /// </summary>
    public LocalChange ProcessedChange { get; private set; }
    
    
    /// <summary>
    /// PushResult from LanneTec if push sync was successful.
    /// Use exception if called in wrong state.
    /// </summary>
    /// <exception cref="InvalidOperationException">Using this property in wrong state.</exception>
    public PushResult PushResult 
    {
        get
        {
            // This also throws for outdated results, which have neither a push result nor an
            // error. Check both HasSyncError and IsOutdated first.
            if (_pushResult == null)
            {
                throw new InvalidOperationException(
                    "Push result is not set. Check HasSyncError is false before use.");
            }
            return _pushResult;
        }
        private set => _pushResult = value;
    }

    /// <summary>
    /// Error solution if one occurred during sync. Use exception to check was there an error.
    /// </summary>
    /// <exception cref="InvalidOperationException">Using this property in wrong state.</exception>
    public ErrorSolution ErrorSolution
    {
        get
        {
            if (_errorSolution == null)
            {
                throw new InvalidOperationException(
                    "Error solution is not set. Check that HasSyncError is true before use.");
            }
            return _errorSolution;
        }
        private set => _errorSolution = value;
    }

    /// <summary>
    /// Check if the local change sync has failed
    /// </summary>
    public bool HasSyncError => _errorSolution != null;

    /// <summary>
    /// Change was outdated and already synced by another change.
    /// </summary>
    public bool IsOutdated { get; private set; } = false;

    public static LocalChangeSyncCompletedEventArgs Success(
        LocalChange originChange, 
        PushResult pushResult,
        LocalChange? processedChange = null)
    {
        return new LocalChangeSyncCompletedEventArgs(originChange, processedChange)
        {
            PushResult = pushResult
        };
    }

    public static LocalChangeSyncCompletedEventArgs SyncError(
        LocalChange originChange, 
        ErrorSolution errorSolution)
    {
        // Error and outdated results carry no processed change, so ProcessedChange equals
        // OriginChange for them.
        return new LocalChangeSyncCompletedEventArgs(originChange, processedChange: null)
        {
            ErrorSolution = errorSolution
        };
    }

    public static LocalChangeSyncCompletedEventArgs Outdated(
        LocalChange originChange)
    {
        return new LocalChangeSyncCompletedEventArgs(originChange, processedChange: null)
        {
            IsOutdated = true
        };
    }
}
