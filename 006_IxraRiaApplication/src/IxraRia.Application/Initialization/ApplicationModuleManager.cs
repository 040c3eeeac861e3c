using IxraRia.Common.Logging;

namespace IxraRia.Application.Initialization;

/// <summary>
/// Initializes the registered application modules in registration order and shuts them down in reverse.
/// </summary>
internal sealed class ApplicationModuleManager(IEnumerable<IApplicationModule> modules) : IApplicationModuleManager
{
    private readonly IReadOnlyList<IApplicationModule> _modules = modules.ToList();
    private readonly List<IApplicationModule> _initialized = [];
    private readonly ILogger _logger = LogManager.GetLogger();

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        foreach (var module in _modules)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_initialized.Contains(module))
            {
                continue;
            }

            _logger.Info("Initializing module", module.GetType().Name);
            await module.InitializeAsync(cancellationToken).ConfigureAwait(false);
            _initialized.Add(module);
        }
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        for (var i = _initialized.Count - 1; i >= 0; i--)
        {
            var module = _initialized[i];
            try
            {
                _logger.Info("Shutting down module", module.GetType().Name);
                await module.ShutdownAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to shut down a module.", module.GetType().Name);
            }

            _initialized.RemoveAt(i);
        }
    }
}
