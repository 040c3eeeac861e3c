namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// How an outstanding staging file is identified when it is released, together with the document
/// it belongs to.
/// </summary>
public readonly record struct VersionStagingHandle(Guid LocalId, string? VersionId, string StagingPath, string DocumentPath);
