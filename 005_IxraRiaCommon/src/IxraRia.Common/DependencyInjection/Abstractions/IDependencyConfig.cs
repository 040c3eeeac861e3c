/*
 * Exposes a service collection to register into, plus a read-only list of replacement descriptors.
 */
using Microsoft.Extensions.DependencyInjection;

namespace IxraRia.Common.DependencyInjection;

public interface IDependencyConfig
{
    IServiceCollection Dependencies { get; }
}

public interface IDependencyOverrides
{
    IReadOnlyList<ServiceDescriptor> Replacements { get; }
}
