/*
 * Picks the Avalonia Win32 rendering setup at startup. SetUp reads the rendering environment from
 * a probe. Choose selects software or default rendering from testing mode and the adapter, and
 * Create turns that choice into platform options. The returned setup carries the environment, the
 * mode and the options.
 */
using Avalonia;
using Avalonia.Logging;
using Avalonia.Platform;
using Avalonia.Win32;
using IxraRia.Common.Logging;
using IxraRia.Configuration.Testing;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

public static class Win32RenderingOptionsFactory
{
    private static readonly ILogger _logger = LogManager.GetLogger();

    public static RenderingSetup SetUp(
        IRenderingEnvironmentProbe? renderingEnvironmentProbe,
        ApplicationTestingOptions testingOptions)
    {
        if (renderingEnvironmentProbe == null)
        {
            // Without a probe no environment is read, and plain default options are used.
            return new RenderingSetup(null, RenderingMode.Default, new Win32PlatformOptions());
        }

        RenderingEnvironment? environment = RenderingEnvironmentReader.Read(renderingEnvironmentProbe);
        RenderingMode mode = Choose(testingOptions, environment);
        Win32PlatformOptions options = Create(mode, environment?.RenderingAdapter);

        // The chosen rendering and composition modes are joined into comma-separated text for the
        // log entry.
        string renderingMode = string.Join(", ", options.RenderingMode);
        string compositionMode = string.Join(", ", options.CompositionMode);
        _logger.Info("Rendering pipeline chosen", environment, renderingMode, compositionMode);

        return new RenderingSetup(environment, mode, options);
    }

    /// <summary>
    /// Software rendering in testing mode or when the resolved rendering adapter is a software one;
    /// the default pipeline otherwise.
    /// </summary>
    public static RenderingMode Choose(ApplicationTestingOptions? testingOptions, RenderingEnvironment? environment)
    {
        bool sessionTakesAngleDeviceIntoOpaqueBlacks =
            testingOptions?.EnableTestingMode == true || environment?.RenderingAdapterIsSoftware == true;

        // Testing mode alone forces software rendering, even with a hardware adapter.
        return sessionTakesAngleDeviceIntoOpaqueBlacks ? RenderingMode.Software : RenderingMode.Default;
    }

    public static Win32PlatformOptions Create(RenderingMode requestedMode, GraphicsAdapter? renderingAdapter)
    {
        if (requestedMode == RenderingMode.Software)
        {
            // Software rendering is paired with redirection-surface composition.
            return new Win32PlatformOptions
            {
                RenderingMode = new[] { Win32RenderingMode.Software },
                CompositionMode = new Win32CompositionMode[] { Win32CompositionMode.RedirectionSurface }
            };
        }

        if (renderingAdapter == null)
        {
            // With no known adapter, Avalonia's own adapter choice is kept.
            return new Win32PlatformOptions();
        }

        return new Win32PlatformOptions
        {
            GraphicsAdapterSelectionCallback = offered => IndexOfRenderingAdapter(offered, renderingAdapter)
        };
    }

    /// <summary>
    /// Falls back to the first offered adapter when the chosen one is not offered.
    /// </summary>
    private static int IndexOfRenderingAdapter(
        IReadOnlyList<PlatformGraphicsDeviceAdapterDescription> offered,
        GraphicsAdapter renderingAdapter)
    {
        // A null index is logged together with the number of adapters offered, before the
        // fallback.
        int? index = AngleAdapterChoice.IndexIn(offered, renderingAdapter);
        if (index == null)
        {
            _logger.Warn(
                "Avalonia does not offer the chosen rendering adapter; rendering on its first",
                renderingAdapter, offered.Count);
            return 0;
        }

        return index.Value;
    }
}
