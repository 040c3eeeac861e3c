/*
 * Returns a RenderingEnvironment value each time Read is called.
 */
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.Interfaces;

public interface IRenderingEnvironmentProbe
{
    RenderingEnvironment Read();
}
