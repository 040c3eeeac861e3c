namespace IxraRia.Common.IO;

public static class FileUtils
{
    /// <summary>The characters Windows does not allow in a file name; refused on every system so a name is valid everywhere.</summary>
    private static readonly char[] InvalidFileNameChars =
        [.. Enumerable.Range(0, 32).Select(c => (char)c), '<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    private static readonly HashSet<string> ReservedDeviceNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9"
    };

    /// <summary>
    /// The name with every character that a file name cannot hold replaced by <c>_</c>, without the trailing dots and
    /// spaces Windows drops, and not a reserved device name; <paramref name="fallback"/> when nothing is left of it.
    /// </summary>
    public static string MakeValidFileName(string name, string fallback = "_")
    {
        var chars = (name ?? string.Empty).Select(c => InvalidFileNameChars.Contains(c) ? '_' : c).ToArray();
        var valid = new string(chars).Trim().TrimEnd('.', ' ');

        if (valid.Length == 0)
            return fallback;

        var stem = valid.Split('.')[0];
        return ReservedDeviceNames.Contains(stem) ? "_" + valid : valid;
    }

    /// <summary>
    /// The files the paths name: a file as itself, a folder as every file under it (its subfolders too). Paths that
    /// name nothing are left out.
    /// </summary>
    public static List<string> ExpandToFiles(IEnumerable<string> paths)
    {
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                files.Add(path);
            }
            else if (Directory.Exists(path))
            {
                files.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories));
            }
        }

        return files;
    }
}
