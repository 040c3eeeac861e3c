/*
 * Parses ApplicationTestingOptions from the arguments once, in the constructor, and registers that
 * one instance as a singleton in a fresh service collection; a bad option value makes construction
 * throw ConfigurationOptionsException.
 */
using Microsoft.Extensions.DependencyInjection;

using IxraRia.Common.DependencyInjection;
using IxraRia.Configuration.Testing;
using IxraRia.Configuration.Utils;

namespace IxraRia.Configuration;

public sealed class ConfigurationDependencyConfig : IDependencyConfig
{
    public ConfigurationDependencyConfig(string[] args)
    {
        var testingOptions = ConfigurationCommandLineUtils.ParseOptions<ApplicationTestingOptions>(args);

        Dependencies = new ServiceCollection()
            .AddSingleton(testingOptions);
    }

    public IServiceCollection Dependencies { get; }
}
