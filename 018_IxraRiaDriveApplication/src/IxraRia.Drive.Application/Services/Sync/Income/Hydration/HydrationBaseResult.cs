/*
 * Holds the result of preparing a hydration base: a status, and, through the Attached factory
 * only, a version id and content size.
 */
namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

public readonly record struct HydrationBaseResult(
    HydrationBaseStatus Status,
    string? VersionId = null,
    long ContentSize = 0)
{
    public static HydrationBaseResult Attached(string versionId, long contentSize) =>
        new(HydrationBaseStatus.Attached, versionId, contentSize);

    public static HydrationBaseResult NotNeeded { get; } = new(HydrationBaseStatus.NotNeeded);
    public static HydrationBaseResult Unavailable { get; } = new(HydrationBaseStatus.Unavailable);
}
