/*
 * Contract for starting and then continuing application initialization, exposing the current init
 * state and whether it has finished.
 */
using IxraRia.Application.ApplicationState;
namespace IxraRia.Application.Initialization;

public interface IApplicationInitializer
{
    ApplicationInitStateInfo State { get; }
    bool IsInitialized { get; }

    Task Start(CancellationToken cancellationToken);
    Task Continue(CancellationToken cancellationToken);
}
