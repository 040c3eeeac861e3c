/*
 * Asynchronous start and stop contract for the remote application configuration service.
 */
namespace IxraRia.Application.Interfaces;

public interface IAppRemoteConfigService
{
        Task StartAsync();
        Task StopAsync();
}
