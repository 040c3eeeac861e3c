/*
 * Maintains the version store: interrupted-write sweeps, pending seal completion, startup and
 * periodic passes.
 */
namespace IxraRia.Drive.Application.Services.Versions;

public interface IVersionStoreMaintenanceService
{
    void SweepInterruptedWrites();
    void CompletePendingSeals();
    void RunStartupPass();
    void StartPeriodic();
    void Stop();
}
