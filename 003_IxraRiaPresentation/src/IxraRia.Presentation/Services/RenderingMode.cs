/*
 * Rendering backend choices: Default, Software, or a named graphics API.
 */
namespace IxraRia.Presentation.Services;

public enum RenderingMode
{
    Default,
    Software,
    AngleEgl,
    Wgl,
    Vulkan,
    Metal,
    OpenGl
}
