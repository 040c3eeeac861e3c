using IxraRia.Application.ApplicationState;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// Exposes coarse-grained shutdown progress notifications.
/// Use this together with <see cref="IGracefulShutdown"/> to avoid overriding an already performed shutdown.
/// </summary>
public interface IShutdownProgress
{
    /// <summary>
    /// Raised whenever a new shutdown state is reported.
    /// </summary>
    event Action<ApplicationShutdownState> ShutdownProgress;
}
