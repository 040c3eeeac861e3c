using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace IxraRia.Common.DependencyInjection;

/// <summary>
/// The application's one service container: the registrations of every <see cref="IDependencyConfig"/> are
/// gathered, then built once. Services resolve through the current <see cref="Scope"/>, which lives until it is
/// reset (the end of a login session), so scoped services are shared within a session.
/// </summary>
public static class ServiceContainer
{
    private static readonly object Lock = new();
    private static IServiceCollection _services = new ServiceCollection();
    private static ServiceProvider? _provider;
    private static IServiceScope? _scope;

    /// <summary>The current scope, opened on first use after the build or after the previous one was reset.</summary>
    /// <exception cref="InvalidOperationException">The container has not been built.</exception>
    public static IServiceScope Scope
    {
        get
        {
            lock (Lock)
            {
                var provider = _provider ?? throw new InvalidOperationException("The service container has not been built.");
                return _scope ??= provider.CreateScope();
            }
        }
    }

    /// <summary>Adds the registrations of a configuration.</summary>
    public static void AddConfig(IDependencyConfig config)
    {
        lock (Lock)
        {
            EnsureNotBuilt();
            foreach (var descriptor in config.Dependencies)
            {
                _services.Add(descriptor);
            }
        }
    }

    /// <summary>Replaces the registrations of the descriptor's service type with the descriptor.</summary>
    public static void Replace(ServiceDescriptor descriptor)
    {
        lock (Lock)
        {
            EnsureNotBuilt();
            _services.Replace(descriptor);
        }
    }

    /// <summary>Builds the container from the registrations added so far.</summary>
    public static void Build()
    {
        lock (Lock)
        {
            EnsureNotBuilt();
            _provider = _services.BuildServiceProvider();
        }
    }

    /// <summary>Disposes the built container and its scope and forgets the registrations, so a new one can be built.</summary>
    public static void Reset()
    {
        ServiceProvider? provider;
        IServiceScope? scope;
        lock (Lock)
        {
            provider = _provider;
            scope = _scope;
            _provider = null;
            _scope = null;
            _services = new ServiceCollection();
        }

        scope?.Dispose();
        provider?.Dispose();
    }

    /// <summary>Resolves a registered service through the current scope.</summary>
    public static T Get<T>() where T : notnull
    {
        return Scope.ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>Creates a new instance of <typeparamref name="T"/> every call, its dependencies resolved through the current scope.</summary>
    public static T GetTransient<T>()
    {
        return ActivatorUtilities.CreateInstance<T>(Scope.ServiceProvider);
    }

    /// <summary>Disposes the given scope if it is still the current one, so the next use opens a new one.</summary>
    /// <returns><see langword="false"/> when another scope has already replaced it.</returns>
    public static bool ResetScopeIfCurrent(IServiceScope scope)
    {
        lock (Lock)
        {
            if (!ReferenceEquals(_scope, scope))
                return false;

            _scope = null;
        }

        scope.Dispose();
        return true;
    }

    private static void EnsureNotBuilt()
    {
        if (_provider != null)
            throw new InvalidOperationException("The service container has already been built.");
    }
}
