/*
 * Cancellable start and stop contract for the application's RPC server.
 */
namespace IxraRia.Application.Interfaces;

public interface IApplicationRpcServer
{
    Task Start(CancellationToken cancellationToken);
    Task Stop(CancellationToken cancellationToken);
}
