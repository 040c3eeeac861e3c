/*
 * Lets an RPC caller ask the application to quit through the event bus.
 */
using IxraRia.Application.Events;
using IxraRia.Common.EventBus;

namespace IxraRia.External.RpcServer.RpcHandlers;

public class QuitRpcHandler : IRpcHandler
{
    private readonly IEventBus _eventBus;

    public QuitRpcHandler(IEventBus eventBus)
    {
        _eventBus = eventBus;
    }

    public Task SendQuit()
    {
        // The caller gets a completed task at once. QuitAppEvent is published on a thread-pool
        // thread at least 100 ms later, so the reply does not wait on quit handling.
        Task.Run(() =>
        {
            Thread.Sleep(100);
            _eventBus.Publish(new QuitAppEvent());
        });

        return Task.CompletedTask;
    }
}
