/*
 * Coarse sync service state. Idle is the default zero value.
 */
namespace IxraRia.Drive.Application.Interfaces;

public enum SyncServiceStatus
{
    Idle,
    InProgress,
    Paused
}
