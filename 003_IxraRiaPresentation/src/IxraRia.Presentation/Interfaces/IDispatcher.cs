/*
 * Abstraction over an Avalonia UI dispatcher: synchronous, awaitable and fire-and-forget
 * invocation, optionally with a priority, plus thread-access checks.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace IxraRia.Presentation.Interfaces;

public interface IDispatcher
{
    void Invoke(Action action);
    Task InvokeAsync(Action action);
    Task InvokeAsync(Action callback, DispatcherPriority priority);
    Task<T> InvokeAsync<T>(Func<T> callback);
    bool CheckAccess();
    
    void Post(Action action);
    void VerifyAccess();
}
