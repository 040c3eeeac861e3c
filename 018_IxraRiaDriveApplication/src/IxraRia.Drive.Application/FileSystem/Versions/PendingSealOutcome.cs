namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// What a background seal did.
/// </summary>
/// <param name="SealedVersionId">The version that was sealed; <c>null</c> when the edit changed nothing.</param>
/// <param name="BaseVersionMovedOn">
/// Another version of the document was sealed while this edit was waiting, so the seal continued
/// from the newer one rather than the version the editor was opened at.
/// </param>
public readonly record struct PendingSealOutcome(string? SealedVersionId, bool BaseVersionMovedOn);
