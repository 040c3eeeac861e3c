using System.Threading;
using System.Threading.Tasks;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// Runs the graceful shutdown chain at most once: flush pending data, then stop the running
/// services.
/// </summary>
public interface IGracefulShutdown
{
    /// <summary>
    /// Enters the shutdown chain, or joins the one already under way, and waits for it.
    /// Cancelling <paramref name="cancellationToken"/> ends the wait and also cancels the
    /// running stages.
    /// </summary>
    Task ShutdownAsync(CancellationToken cancellationToken = default);
}
