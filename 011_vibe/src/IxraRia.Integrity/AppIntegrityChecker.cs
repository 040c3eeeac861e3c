using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace IxraRia.Integrity;

public static class AppIntegrityChecker
{
    /// <returns>
    /// <see langword="true"/> when this <paramref name="ex"/> is an assembly-load failure.
    /// </returns>
    public static bool IsAssemblyLoadFailure(Exception ex)
    {
        return ex is FileNotFoundException
            or FileLoadException
            or TypeLoadException
            or BadImageFormatException;
    }
    
    /// <returns>
    /// The verification result for the on-disk binaries checked against the
    /// integrity manifest embedded in the assembly <paramref name="assembly"/>.
    /// </returns>
    public static AppIntegrityResult Verify(Assembly assembly, bool enableVerifyHash = false)
    {
        // Resolves the install root from the assembly's file location, so the manifest is checked
        // against the directory the assembly was loaded from.
        ArgumentNullException.ThrowIfNull(assembly);

        var installDir = Path.GetDirectoryName(assembly.Location);
        // Location is empty for assemblies loaded from a byte array, and GetDirectoryName then
        // yields null or empty, so no root can be derived.
        if (string.IsNullOrWhiteSpace(installDir))
        {
            throw new InvalidOperationException($"cannot resolve install directory from assembly '{assembly.GetName().Name}': " +
                                                $"Location is empty (assembly was probably loaded from a byte array — " +
                                                $"load it via Assembly.LoadFile so Location is set, or use the " +
                                                $"Verify(Assembly, rootDir) overload to pass the directory explicitly)");
        }

        return Verify(assembly, installDir, enableVerifyHash);
    }

    /// <param name="assembly">
    /// Assembly whose <c>integrity.manifest</c> resource enumerates the protected files.
    /// </param>
    /// <param name="rootDir"> Directory the manifest's relative paths are anchored to (the install root). </param>
    /// <returns>
    /// The loaded manifest together with a missing, unreadable or tampered file, if any was found.
    /// </returns>
    public static AppIntegrityResult Verify(Assembly assembly, string rootDir, bool enableVerifyHash = false)
    {
        ArgumentNullException.ThrowIfNull(assembly);
		if (string.IsNullOrWhiteSpace(rootDir))
			throw new ArgumentException("rootDir must be a non-empty path.", nameof(rootDir));

        // Throws if the resource is absent, empty or holds an unsafe path, before any file is
        // touched.
        var manifest = AppIntegrityManifest.LoadFrom(assembly);

        // PLINQ wraps an exception thrown inside VerifyEntry in an AggregateException. A null
        // result means every entry passed.
        var failure = manifest.Entries
                              .AsParallel()
                              .Select(entry => VerifyEntry(rootDir, entry, enableVerifyHash))
                              .FirstOrDefault(f => f != null);

        return new(manifest, failure);
    }

    private static AppIntegrityFailure? VerifyEntry(string rootDir, AppIntegrityManifestEntry entry, bool enableVerifyHash)
    {
        // Parse already rejects these paths. This repeats the check right where the path is joined
        // to the root.
        AssertNoPathTraversal(entry.RelativePath);

        var path = Path.Combine(rootDir, entry.RelativePath);
        if (!File.Exists(path))
            return new(AppIntegrityFailureReason.Missing, entry.RelativePath, null);

        AppIntegrityPeDigest.Digest actual;
        try { actual = AppIntegrityPeDigest.Compute(path, enableVerifyHash); }
        catch (Exception ex) { return new(AppIntegrityFailureReason.Unreadable, entry.RelativePath, ex); }

        // The size check runs even with hashing disabled. It is then the only content check.
        if (actual.ContentLength != entry.Size) return new(AppIntegrityFailureReason.Modified, entry.RelativePath, null);
        if (!enableVerifyHash) return null;
        // FixedTimeEquals returns false when the two lengths differ, so a hash of the wrong size
        // counts as Modified.
        return CryptographicOperations.FixedTimeEquals(actual.Sha256, entry.Sha256) ? null : new(AppIntegrityFailureReason.Modified, entry.RelativePath, null);
    }
    
    private static void AssertNoPathTraversal(string entryPath)
    {
        if (Path.IsPathRooted(entryPath) || entryPath.Split('\\', '/').Any(segment => segment == ".."))
        {
            throw new InvalidOperationException(
                $"integrity manifest entry path is unsafe (rooted or contains a '..' segment): '{entryPath}'");
        }
    }
}
