namespace IxraRia.Drive.Win.Application.FileSystem.Extensions;

internal static class StringPathExtensions
{
    /// <summary>
    /// Whether the path is the root directory ("\").
    /// </summary>
    public static bool IsRoot(this string path)
    {
        // Exact ordinal match only, so a forward-slash root is not recognised.
        return path == "\\";
    }
}
