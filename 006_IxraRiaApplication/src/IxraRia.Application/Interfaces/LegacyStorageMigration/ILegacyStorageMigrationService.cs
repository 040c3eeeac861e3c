/*
 * Runs the legacy storage migration synchronously when it is needed.
 */
namespace IxraRia.Application.Interfaces;

public interface ILegacyStorageMigrationService
{
    void RunIfNeeded();
}
