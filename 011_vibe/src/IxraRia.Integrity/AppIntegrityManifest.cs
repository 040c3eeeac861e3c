/*
 * Reads the integrity manifest embedded as a resource in an assembly and turns its text lines into
 * entries holding hash bytes, size and relative path. LoadFrom opens the resource stream and hands
 * it to Parse, which skips blank or badly spaced lines. Parse throws on an unsafe path, a
 * malformed hash or size, or when no entry remains, and otherwise returns the entries as a
 * read-only list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace IxraRia.Integrity;

public sealed class AppIntegrityManifest
{
    private const string ResourceName = "integrity.manifest";

    private AppIntegrityManifest(IReadOnlyList<AppIntegrityManifestEntry> entries)
    {
        Entries = entries;
    }

    public IReadOnlyList<AppIntegrityManifestEntry> Entries { get; }

    /// <summary> Load the manifest from the assembly that contains this type. </summary>
    public static AppIntegrityManifest Load() => LoadFrom(typeof(AppIntegrityManifest).Assembly);

    /// <summary> Load the manifest from a specific assembly. </summary>
    public static AppIntegrityManifest LoadFrom(Assembly assembly)
    {
        // GetManifestResourceStream yields null when the resource is absent, so the throw turns
        // that into an error naming the assembly.
        using var stream = assembly.GetManifestResourceStream(ResourceName)
                        ?? throw new InvalidOperationException($"integrity manifest resource '{ResourceName}' is not embedded in {assembly.GetName().Name}");
        return Parse(stream, assembly.GetName().Name ?? "<unknown>");
    }

    internal static AppIntegrityManifest Parse(Stream stream, string source)
    {
        var entries = new List<AppIntegrityManifestEntry>();

        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Each line is hash, space, size, space, path, and the path is everything after the
            // second space, so it may contain spaces; for "AB12 1024 lib/a.dll", sep1 is 4 and
            // sep2 is 9.
            var sep1 = line.IndexOf(' ');
            var sep2 = sep1 < 0 ? -1 : line.IndexOf(' ', sep1 + 1);
            // Lines with a leading space, no second space, adjacent spaces or an empty path are
            // skipped silently instead of rejected.
            if (sep1 <= 0 || sep2 <= sep1 + 1 || sep2 == line.Length - 1)
                continue;

            var hashHex = line[..sep1];
            var sizeText = line[(sep1 + 1)..sep2];
            var relativePath = line[(sep2 + 1)..];

            if (!IsSafeRelativePath(relativePath))
            {
                throw new InvalidOperationException(
                    $"integrity manifest in {source} has an unsafe path: '{relativePath}' " +
                    $"(paths must be relative to the install root — no rooted/absolute paths, " +
                    $"no '.'/'..' segments, no invalid path characters)");
            }

            byte[] hash;
            try { hash = Convert.FromHexString(hashHex); }
            catch (FormatException ex)
            { throw new InvalidOperationException($"integrity manifest entry has malformed hash for '{relativePath}': '{hashHex}'", ex); }

            // NumberStyles.None accepts digits only, so signs, whitespace and thousands separators
            // make the size malformed.
            if (!long.TryParse(sizeText, NumberStyles.None, CultureInfo.InvariantCulture, out var size))
            { throw new InvalidOperationException($"integrity manifest entry has malformed size for '{relativePath}': '{sizeText}'"); }

            entries.Add(new(hash, size, relativePath));
        }

        if (entries.Count == 0)
            throw new InvalidOperationException($"integrity manifest in {source} is empty");

        return new(entries);
    }
   
    private static readonly char[] DirectorySeparators = ['\\', '/'];
    private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

    /// <summary>
    /// Rejects rooted paths and any empty, "." or ".." segment, so leading, trailing or doubled
    /// separators also fail; each segment must also avoid invalid file-name characters.
    /// </summary>
    private static bool IsSafeRelativePath(string path)
    {
        if (Path.IsPathRooted(path))
            return false;

        var segments = path.Split(DirectorySeparators);
        foreach (var segment in segments)
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
                return false;
            if (segment.IndexOfAny(InvalidFileNameChars) >= 0)
                return false;
        }
        return true;
    }
}
