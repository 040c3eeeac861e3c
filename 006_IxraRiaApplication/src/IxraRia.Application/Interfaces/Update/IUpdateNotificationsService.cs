/*
 * Started and stopped service that raises UpdateAvailable with details of an available update.
 */
using IxraRia.Application.Services;

namespace IxraRia.Application.Interfaces;

public interface IUpdateNotificationsService
{
    event Action<UpdateAvailableEventArgs> UpdateAvailable;

    Task StartAsync();
    Task StopAsync();
}
