/*
 * Update notice contracts: a public handler that raises UpdateAvailable, an internal policy that
 * maps a snooze count to a cooldown, and a store that gets, saves and deletes snooze data.
 */
using System;
using System.Threading.Tasks;
using IxraRia.Application.Services;

namespace IxraRia.Presentation.Services;

public interface IUpdateNotificationsHandler
{
    event Action<UpdateAvailableEventArgs> UpdateAvailable;
    Task<bool> TryOpenDownloadUpdateLinkAsync();
    Task RemindLater();
}

internal interface IUpdateNotificationSnoozePolicy
{
    TimeSpan GetCooldown(int snoozeCount);
}

internal interface IUpdateNotificationSnoozeDataStore
{
    Task<UpdateNotificationData> Get();
    Task Save(UpdateNotificationData data);
    Task Delete();
}
