using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application;
using IxraRia.External.RpcServer;
using IxraRia.Uploads.Application;

namespace IxraRia.Presentation;

/// <summary>
/// The registration responsibility that builds the desktop application's dependency tree once at startup.
/// </summary>
/// <example>DependencyBuilder.Build(platformConfigs);</example>
internal static class DependencyBuilder
{
    private static readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// Composes the shared application, presentation and drive domain configurations on top of the platform
    /// configurations supplied by the head, applies any overrides, and finalises the service container.
    /// </summary>
    public static void Build(IReadOnlyList<IDependencyConfig> platformConfigs, IDependencyOverrides? overrides = null)
    {
        _logger.Info("Building services..");

        // Shared configs go in before the head's platform configs, and replacements come after
        // both, so each replacement descriptor meets a fully populated registration set before the
        // container is built.
        ServiceContainer.AddConfig(new ApplicationDependencyConfig());
        ServiceContainer.AddConfig(new PresentationDependencyConfig());
        ServiceContainer.AddConfig(new UploadsDependencyConfig());
        ServiceContainer.AddConfig(new DriveApplicationDependencyConfig());
        ServiceContainer.AddConfig(new RpcServerDependencyConfig());

        foreach (var platformConfig in platformConfigs)
        {
            ServiceContainer.AddConfig(platformConfig);
        }

        // A null overrides argument keeps the registrations as added. An empty platform list adds
        // only the shared configs.
        if (overrides is not null)
        {
            foreach (var descriptor in overrides.Replacements)
            {
                ServiceContainer.Replace(descriptor);
            }
        }

        ServiceContainer.Build();
    }

    /// <summary>
    /// Discards the built service container so a new dependency tree can be built.
    /// </summary>
    public static void Reset()
    {
        _logger.Info("Resetting services..");

        ServiceContainer.Reset();
    }
}
