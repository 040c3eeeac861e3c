using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Common.DependencyInjection;

namespace IxraRia.Application.Services;

/// <summary>
/// The services of the signed-in session. A login opens it in the container's current scope (<see cref="Open"/>);
/// the session's end resets that scope, which closes it. Code that runs outside a session (RPC, the drive)
/// reaches the session's services through <see cref="TryGet{T}"/>, which refuses while no session is open.
/// </summary>
public sealed class LoginScope : IDisposable
{
    private static LoginScope? _current;

    private readonly IServiceProvider _scopeServices;
    private volatile bool _isClosed;

    public LoginScope(IServiceProvider scopeServices)
    {
        _scopeServices = scopeServices;
    }

    /// <summary>
    /// Opens the login scope in the container's current scope.
    /// </summary>
    public static void Open()
    {
        var scope = ServiceContainer.Get<LoginScope>();
        Volatile.Write(ref _current, scope);
    }

    /// <summary>
    /// Resolves <typeparamref name="T"/> from the open login scope.
    /// </summary>
    /// <returns><see langword="false"/> when no login scope is open or it has no such service.</returns>
    public static bool TryGet<T>([NotNullWhen(true)] out T? service) where T : class
    {
        service = null;
        var scope = Volatile.Read(ref _current);
        if (scope == null || scope._isClosed)
        {
            return false;
        }

        try
        {
            service = scope._scopeServices.GetService<T>();
        }
        catch (ObjectDisposedException)
        {
            // The session ended while the service was being resolved.
            service = null;
        }

        return service != null;
    }

    public void Dispose()
    {
        _isClosed = true;
        Interlocked.CompareExchange(ref _current, null, this);
    }
}
