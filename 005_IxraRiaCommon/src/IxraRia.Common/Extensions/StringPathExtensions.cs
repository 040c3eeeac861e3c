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
}
