namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// What the background version-sealing pass needs to turn a version's staging file into a sealed
/// version: the version it should take as its base, the path the file was edited under, and the
/// ranges the editor itself wrote (every other byte is reconstructed from the base version).
/// </summary>
/// <param name="BaseVersionId">The version of the document the edit was made from.</param>
/// <param name="DocumentPath">The workspace-relative path the document was edited under.</param>
/// <param name="WrittenRanges">Byte ranges the editor wrote; everything else comes from the base version.</param>
public sealed record PendingSeal(string? BaseVersionId, string DocumentPath, IReadOnlyList<ByteRange> WrittenRanges);
