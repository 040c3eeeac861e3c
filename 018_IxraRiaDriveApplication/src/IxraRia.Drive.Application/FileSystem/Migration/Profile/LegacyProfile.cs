namespace IxraRia.Drive.Application.FileSystem.Migration;

/// <summary>
/// One migratable legacy profile.
/// </summary>
public sealed record LegacyProfile
{
    /// <summary>The firm (drive) label.</summary>
    public required string Firm { get; init; }

    /// <summary>The user id the legacy profile was stored under.</summary>
    public required string UserId { get; init; }

    /// <summary>
    /// The legacy tree's LastWriteTimeUtc.
    /// </summary>
    public required DateTime TreeLastWriteUtc { get; init; }

    /// <summary>Where this profile's tree DB / version folder / change-queue folder live.</summary>
    public required LegacyDriveLayout Layout { get; init; }
}
