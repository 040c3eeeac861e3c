/*
 * A contract to claim single-instance ownership or notify the running instance, then loop on
 * activation requests until cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxraRia.Presentation.Services;

public interface IAppInstanceGuard : IDisposable
{
    bool TryAcquireInstanceOrNotifyExisting();

    Task RunActivationLoopAsync(CancellationToken token, Action onActivationRequested);
}
