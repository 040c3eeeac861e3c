using System.Globalization;

namespace IxraRia.Common.Extensions;

public static class StringExtensions
{
    /// <summary>The format filled with the arguments; without arguments the text is returned as it is.</summary>
    public static string FormatWith(this string format, params object?[] args)
    {
        return args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
    }

    /// <summary>The text with a space before it; an empty text stays empty.</summary>
    public static string PrependSpaceIfNotEmpty(this string? text)
    {
        return string.IsNullOrEmpty(text) ? string.Empty : " " + text;
    }

    /// <summary>The URL with the query parameter added (its value escaped).</summary>
    public static string AddUrlParameter(this string url, string name, string value)
    {
        var separator = url.Contains('?') ? "&" : "?";
        return $"{url}{separator}{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value)}";
    }
}
