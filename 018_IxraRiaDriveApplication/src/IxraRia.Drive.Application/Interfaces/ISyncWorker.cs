/*
 * Base contract for sync workers: an observable IsSyncing flag that the income and outcome
 * services expose.
 */
using IxraRia.Common.Observable;

namespace IxraRia.Drive.Application.Interfaces;

public interface ISyncWorker : IStateObservable<ISyncWorker>
{
    bool IsSyncing { get; }
}
