using System.Globalization;

namespace IxraRia.Common.Extensions;

public static class FileSizeExtensions
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>The size in the largest unit it reaches, with at most one decimal (<c>"300 MB"</c>, <c>"1.5 KB"</c>).</summary>
    public static string FormatFileSize(this long bytes)
    {
        double size = bytes;
        var unit = 0;
        while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        return $"{size.ToString("0.#", CultureInfo.CurrentCulture)} {Units[unit]}";
    }

    /// <summary>The size as <see cref="FormatFileSize"/> writes it, culture-invariant, for a log line.</summary>
    public static string FormatFileSizeForLog(this long bytes)
    {
        double size = bytes;
        var unit = 0;
        while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        return $"{size.ToString("0.#", CultureInfo.InvariantCulture)} {Units[unit]}";
    }
}
