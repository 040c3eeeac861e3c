using System.Text.RegularExpressions;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.Naming;

public static class UniqueNameGenerator
{
    public static string NextDirectoryName(IEnumerable<string> existingNames, string baseName)
    {
        ArgumentException.ThrowIfNullOrEmpty(baseName);
        ArgumentNullException.ThrowIfNull(existingNames);

        // Only names shaped "baseName (n)" count. With "A" and "A (2)" present the result is "A
        // (3)", and gaps are not reused.
        var nextIndex = NextAvailableIndex(existingNames, baseName);
        return $"{baseName} ({nextIndex})";
    }

    public static string NextDocumentName(IEnumerable<string> existingNames, string baseName)
    {
        ArgumentException.ThrowIfNullOrEmpty(baseName);
        ArgumentNullException.ThrowIfNull(existingNames);

        // Split into base name and extension
        var (nameWithoutExtension, extension) = SplitAtLastExtension(baseName);
        // "a.tar.gz" splits into "a.tar" and ".gz", giving "a.tar (1).gz".
        var nextIndex = NextAvailableIndex(existingNames, nameWithoutExtension, extension);

        return $"{nameWithoutExtension} ({nextIndex}){extension}";
    }

    /// <summary>
    /// Determine the next available index for a given base name and optional extension,
    /// based on existing names that follow the pattern `baseName (index)extension`.
    /// </summary>
    private static int NextAvailableIndex(IEnumerable<string> existingNames, string baseName, string extension = "")
    {
        // pattern: "^baseName \((\d+)\)extension$", e.g. "Document (1).txt"
        var pattern = $@"^{Regex.Escape(baseName)} \((\d+)\){Regex.Escape(extension)}$";
        // Matching is case-sensitive, so "doc (4)" does not count for base "Doc".
        var regex = new Regex(pattern);

        // find the maximum index that exists among the existing names
        var maxIndex = existingNames
            .Select(name => regex.Match(name))
            .Where(match => match.Success)
            .Select(match => int.TryParse(match.Groups[1].Value, out var idx) ? idx : -1)
            .DefaultIfEmpty(-1)
            .Max();

        // -1 covers names that do not match and digit runs too large for int, so such names are
        // ignored.
        return maxIndex >= 0 ? maxIndex + 1 : 1;
    }

    /// <summary>
    /// Splits the filename at the last period that is not at the start of the filename.
    /// </summary>
    private static (string NameWithoutExtension, string Extension) SplitAtLastExtension(string fileName)
    {
        var lastDot = fileName.LastIndexOf('.');
        // No extension: either no dot, dot at 0, or dot at end
        if (lastDot <= 0 || lastDot == fileName.Length - 1)
        {
            // Names like ".env" and names ending in a dot keep their full text as the base.
            return (fileName, string.Empty);
        }

        return (fileName[..lastDot], fileName[lastDot..]);
    }
}
