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
}
