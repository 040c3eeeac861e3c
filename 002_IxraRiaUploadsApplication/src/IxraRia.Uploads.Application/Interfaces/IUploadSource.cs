/*
 * Describes an upload's file: original and temp paths, readiness awaited with a timeout, and
 * cleanup.
 */
namespace IxraRia.Uploads.Application.Interfaces;

public interface IUploadSource
{
    string OriginalPath { get; }
    string TempPath { get; }
    bool IsReady { get; }

    UploadSourceType Type { get; }

    Task<bool> WaitReady(TimeSpan timeout, CancellationToken cancellationToken = default);

    void Cleanup();
}
