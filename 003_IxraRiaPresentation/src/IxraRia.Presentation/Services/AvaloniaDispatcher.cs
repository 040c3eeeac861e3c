/*
 * Forwards each IDispatcher call to Avalonia's UI-thread dispatcher, so presentation code can
 * marshal work onto the UI thread through the interface. The async overloads await the Avalonia
 * operation, which hands the caller a plain Task and rethrows any exception from the action at the
 * caller's await.
 */
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

using IxraRia.Presentation.Interfaces;
using IDispatcher = IxraRia.Presentation.Interfaces.IDispatcher;

namespace IxraRia.Presentation.Services
{
    /// <summary>
    /// Presentation-layer implementation of <see cref="IDispatcher"/> that delegates to Avalonia's <see cref="Dispatcher.UIThread"/>.
    /// </summary>
    public class AvaloniaDispatcher : IDispatcher
    {
        /// <inheritdoc/>
        public void Invoke(Action action)
        {
            // Blocks the calling thread until the action has run on the UI thread.
            Dispatcher.UIThread.Invoke(action);
        }

        /// <inheritdoc/>
        public async Task InvokeAsync(Action action)
        {
            await Dispatcher.UIThread.InvokeAsync(action);
        }

        /// <inheritdoc/>
        public async Task InvokeAsync(Action action, Avalonia.Threading.DispatcherPriority priority)
        {
            await Dispatcher.UIThread.InvokeAsync(action, priority);
        }

        /// <inheritdoc/>
        public async Task<T> InvokeAsync<T>(Func<T> callback)
        {
            return await Dispatcher.UIThread.InvokeAsync(callback);
        }

        /// <inheritdoc/>
        public bool CheckAccess()
        {
            return Dispatcher.UIThread.CheckAccess();
        }

        /// <inheritdoc/>
        public void VerifyAccess()
        {
            Dispatcher.UIThread.VerifyAccess();
        }

        /// <inheritdoc/>
        public void Post(Action action)
        {
            // Queues the action and returns at once, with no task to observe when it finishes or
            // whether it fails.
            Dispatcher.UIThread.Post(action);
        }
    }
}
