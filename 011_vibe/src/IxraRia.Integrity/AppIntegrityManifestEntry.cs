/*
 * One parsed manifest line: hash bytes, size, relative path.
 */
namespace IxraRia.Integrity;

public sealed record AppIntegrityManifestEntry(byte[] Sha256, long Size, string RelativePath);
