/*
 * Holds startup arguments, platform dependency configs and optional overrides as one immutable
 * record; Empty holds none.
 */
using IxraRia.Common.DependencyInjection;

namespace IxraRia.Presentation.Hosting;

public sealed record AppComposition(
    IReadOnlyList<string> Args,
    IReadOnlyList<IDependencyConfig> PlatformConfigs,
    IDependencyOverrides? Overrides = null)
{
    public static AppComposition Empty { get; } = new([], [], null);
}
