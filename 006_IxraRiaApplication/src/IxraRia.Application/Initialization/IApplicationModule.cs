namespace IxraRia.Application.Initialization;

/// <summary>
/// Module lifecycle protocol: initialization and shutdown.
///
/// Phase methods are public so that <see cref="IApplicationModuleManager"/> can dispatch them.
///
/// Why both `InitializeAsync` and `ShutdownAsync`?
///   - <c>InitializeAsync</c> creates instances, populates properties, and performs
///     async setup.
///   - <c>ShutdownAsync</c> is the symmetric pair: stop timers, release DB
///     locks, and close connections.
/// </summary>
public interface IApplicationModule
{
    /// <summary>
    /// Must run before ShutdownAsync, which undoes this setup: timers, DB locks and connections
    /// created here are released there.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reverse lifecycle: stop the module.
    /// </summary>
    Task ShutdownAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Orchestrates initialization and shutdown of application modules.
/// </summary>
public interface IApplicationModuleManager
{
    /// <summary>
    /// Dispatches the public phase methods of each IApplicationModule.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task ShutdownAsync(CancellationToken cancellationToken = default);
}
