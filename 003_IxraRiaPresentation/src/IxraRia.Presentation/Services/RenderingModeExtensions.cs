/*
 * Maps each RenderingMode to a lowercase tag string, for example AngleEgl to "angle-egl". A value
 * outside the listed members, such as a cast integer, throws ArgumentOutOfRangeException.
 */
using System;

namespace IxraRia.Presentation.Services;

public static class RenderingModeExtensions
{
    public static string ToTagValue(this RenderingMode mode)
    {
        return mode switch
        {
            RenderingMode.Default => "default",
            RenderingMode.Software => "software",
            RenderingMode.AngleEgl => "angle-egl",
            RenderingMode.Wgl => "wgl",
            RenderingMode.Vulkan => "vulkan",
            RenderingMode.Metal => "metal",
            RenderingMode.OpenGl => "opengl",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown rendering mode."),
        };
    }
}
