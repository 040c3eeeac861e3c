using Avalonia.Threading;
using IxraRia.Presentation.Interfaces;
using IDispatcher = IxraRia.Presentation.Interfaces.IDispatcher;

namespace IxraRia.Presentation.DesignTime;

/// <summary>
/// Design-time dispatcher: runs every callback & task inline on the calling thread. Design previews construct
/// view-models standalone, so work that would otherwise be marshalled through <c>IDispatcher</c> is executed
/// immediately.
/// </summary>
internal sealed class DesignSynchronousDispatcher : IDispatcher
{
    public void Invoke(Action action)
    {
        action();
    }

    public Task InvokeAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    public Task InvokeAsync(Action callback, DispatcherPriority priority)
    {
        callback();
        return Task.CompletedTask;
    }

    public Task<T> InvokeAsync<T>(Func<T> callback)
    {
        return Task.FromResult(callback());
    }

    public bool CheckAccess()
    {
        return true;
    }

    public void Post(Action action)
    {
        action();
    }

    public void VerifyAccess()
    {
    }
}
