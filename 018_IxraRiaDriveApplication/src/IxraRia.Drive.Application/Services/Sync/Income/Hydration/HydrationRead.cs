/*
 * Describes how a hydration read ended: Served carries the bytes read and a version id, Hydrated
 * carries a version id with zero bytes, and each other status is one shared instance with zero
 * bytes and no version id.
 */
namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

public readonly record struct HydrationReadResult(
    HydrationReadStatus Status,
    int BytesRead,
    string? VersionId = null)
{
    public static HydrationReadResult Served(int bytesRead, string versionId) =>
        new(HydrationReadStatus.Served, bytesRead, versionId);

    public static HydrationReadResult Hydrated(string versionId) =>
        new(HydrationReadStatus.Hydrated, 0, versionId);

    public static HydrationReadResult NotNeeded { get; } = new(HydrationReadStatus.NotNeeded, 0);
    public static HydrationReadResult Offline { get; } = new(HydrationReadStatus.Offline, 0);
    public static HydrationReadResult Suspended { get; } = new(HydrationReadStatus.Suspended, 0);
    public static HydrationReadResult Gone { get; } = new(HydrationReadStatus.Gone, 0);
    public static HydrationReadResult Timeout { get; } = new(HydrationReadStatus.Timeout, 0);
    public static HydrationReadResult Error { get; } = new(HydrationReadStatus.Error, 0);
}
