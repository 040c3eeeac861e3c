/*
 * Calls the probe and turns any exception into a logged warning and a null result, so a failed
 * probe leaves the default rendering pipeline in place.
 */
using System;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

public static class RenderingEnvironmentReader
{
    private static readonly ILogger _logger = LogManager.GetLogger();
    
    /// <summary>
    /// Reads the <see cref="RenderingEnvironment"/>. Null on failure.
    /// </summary>
    public static RenderingEnvironment? Read(IRenderingEnvironmentProbe renderingEnvironmentProbe)
    {
        try
        {
            return renderingEnvironmentProbe.Read();
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to read the rendering environment; keeping the default rendering pipeline");
            return null;
        }
    }
}
