/*
 * Runs the upload history migration synchronously when it is needed.
 */
namespace IxraRia.Application.Interfaces;

public interface IUploadHistoryPre4_10MigrationService
{
    void RunIfNeeded();
}
