namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// How much local version history a drive keeps on disk, and how far eviction runs it down once
/// that is exceeded. The default is a 5 GiB cap with eviction down to 90 per cent of it.
/// </summary>
public sealed class VersionStoreCapacityPolicy
{
    /// <summary>
    /// The default cap: at most 5 GiB of removable history on disk.
    /// </summary>
    public const long DefaultMaxStoreSizeBytes = 5L * 1024 * 1024 * 1024;

    /// <summary>The default target once the cap is exceeded: eviction runs to 90% of the cap.</summary>
    public const double DefaultEvictionTargetShare = 0.9;

    /// <summary>
    /// The cap value that disables eviction entirely.
    /// </summary>
    public const long Unbounded = long.MaxValue;

    /// <summary>
    /// With the defaults the cap is 5,368,709,120 bytes and eviction runs down to 4,831,838,208
    /// bytes (0.9 of it).
    /// </summary>
    public VersionStoreCapacityPolicy(long? maxStoreSizeBytes = null,
                                      double? evictionTargetShare = null)
    {
        MaxStoreSizeBytes = maxStoreSizeBytes ?? DefaultMaxStoreSizeBytes;
        EvictionTargetShare = evictionTargetShare ?? DefaultEvictionTargetShare;

        // A cap of zero is rejected; eviction is turned off by passing Unbounded, not 0.
        if (MaxStoreSizeBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxStoreSizeBytes));
        // A share of 1 is allowed and evicts only down to the cap itself; zero or less, or above
        // 1, is rejected.
        if (EvictionTargetShare is <= 0 or > 1) throw new ArgumentOutOfRangeException(nameof(evictionTargetShare));
    }

    /// <summary>The removable size above which eviction runs.</summary>
    public long MaxStoreSizeBytes { get; }

    /// <summary>The share of <see cref="MaxStoreSizeBytes"/> eviction runs the store down to.</summary>
    public double EvictionTargetShare { get; }

    /// <summary><see cref="Unbounded"/> disables eviction entirely.</summary>
    public bool IsUnbounded => MaxStoreSizeBytes == Unbounded;

    /// <summary>
    /// The removable size eviction runs down to, rounded down. Stays at <see cref="Unbounded"/>
    /// for the unlimited case rather than multiplying it.
    /// </summary>
    public long EvictionTargetBytes =>
        IsUnbounded
            ? Unbounded
            : (long)(MaxStoreSizeBytes * EvictionTargetShare);

    /// <summary>
    /// Unbounded is checked first so long.MaxValue is never printed as a GiB figure.
    /// </summary>
    public override string ToString() => IsUnbounded
                                             ? "unbounded"
                                             : $"cap {MaxStoreSizeBytes / 1024.0 / 1024.0 / 1024.0:0.##} GiB, evict to {EvictionTargetShare:P0}";
}
