namespace IxraRia.Common.Extensions;

/// <summary>
/// Path helpers on file and folder names.
/// </summary>
public static class StringPathExtensions
{
    /// <summary>The extension of the name with its leading dot (<c>".pdf"</c>); empty when it has none.</summary>
    public static string GetExtension(this string path)
    {
        return Path.GetExtension(path);
    }

    /// <summary>The name the path ends with, without its extension (<see cref="Path.GetFileNameWithoutExtension(string)"/>).</summary>
    public static string GetFileNameNoExt(this string path)
    {
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>The path joined with the parts (<see cref="Path.Combine(string[])"/>).</summary>
    public static string Combine(this string path, params string[] parts)
    {
        return Path.Combine([path, .. parts]);
    }

    /// <summary>The folder that holds the path; <see langword="null"/> for a root.</summary>
    public static string? GetParent(this string path)
    {
        return Path.GetDirectoryName(path);
    }

    /// <summary>Creates the folder (and the folders above it) when it does not exist yet.</summary>
    public static void CreateIfMissing(this string? folderPath)
    {
        if (!string.IsNullOrEmpty(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }
    }

    /// <summary>The name with the characters a Windows file name cannot hold (and control characters) replaced.</summary>
    public static string ReplaceForbiddenChars(this string name, char replacement = '_')
    {
        var chars = name.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] < ' ' || ForbiddenFileNameChars.Contains(chars[i]))
            {
                chars[i] = replacement;
            }
        }

        return new string(chars);
    }

    private const string ForbiddenFileNameChars = "\\/:*?\"<>|";

    /// <summary>Creates the folder (and the folders above it) when it does not exist yet, and gives it.</summary>
    public static DirectoryInfo CreateDirectory(this string folderPath)
    {
        return Directory.CreateDirectory(folderPath);
    }

    /// <summary>The name the path ends with (<see cref="Path.GetFileName(string)"/>).</summary>
    public static string GetFileName(this string path)
    {
        return Path.GetFileName(path);
    }

    /// <summary>The path with a directory separator at its end.</summary>
    public static string AddSlash(this string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
    }

    /// <summary>The path with a directory separator at its start.</summary>
    public static string AddFirstSlash(this string path)
    {
        return path.StartsWith(Path.DirectorySeparatorChar) ? path : Path.DirectorySeparatorChar + path;
    }

    /// <summary>The path without the directory separator at its start.</summary>
    public static string RemoveFirstSlash(this string path)
    {
        return path.TrimStart(Path.DirectorySeparatorChar);
    }

    /// <summary>The top folder of a rooted path: <c>/a/b/c</c> gives <c>/a</c>.</summary>
    public static string GetRootDirectory(this string path)
    {
        var separator = Path.DirectorySeparatorChar;
        var end = path.IndexOf(separator, 1);
        return end < 0 ? path : path[..end];
    }

    /// <summary>The folders that hold the path, from the root down to its parent: <c>/a/b/c</c> gives <c>/</c>, <c>/a</c>, <c>/a/b</c>.</summary>
    public static IReadOnlyList<string> GetParentDirectories(this string path)
    {
        var parents = new List<string>();
        for (var parent = Path.GetDirectoryName(path); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
        {
            parents.Add(parent);
        }

        parents.Reverse();
        return parents;
    }
}
