namespace IxraRia.Integrity;

/// <param name="Manifest">Validated release manifest; <see langword="null"/> when no usable manifest was found.</param>
/// <param name="Failure">Failure diagnostic; <see langword="null"/> when the check passed.</param>
public sealed record AppIntegrityResult(AppIntegrityManifest? Manifest, AppIntegrityFailure? Failure)
{
    /// <summary>
    /// Passing depends only on there being no failure.
    /// </summary>
    public bool Passed => Failure is null;
}
