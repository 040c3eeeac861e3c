/*
 * Small parsers for command-line tokens: they split an option into key and value, read loose
 * boolean spellings, and strip one pair of surrounding double quotes.
 */
namespace IxraRia.Common.Tools;

public static class CommandLineHelpers
{
    public static bool TryParseOption(string rawArg, out string key, out string? value)
    {
        key = string.Empty;
        value = null;

        if (string.IsNullOrWhiteSpace(rawArg))
        {
            return false;
        }

        string trimmed = rawArg.Trim();
        // Only one leading / or - is removed, so "--v" yields key "-v".
        if (trimmed.StartsWith("/", StringComparison.Ordinal) || trimmed.StartsWith("-", StringComparison.Ordinal))
        {
            trimmed = trimmed[1..];
        }

        if (trimmed.Length == 0)
        {
            return false;
        }

        // '=' takes precedence over ':', so "/a=b:c" gives key "a" and value "b:c", while
        // "/dir:C:\x" gives key "dir" and value "C:\x".
        int separatorIndex = trimmed.IndexOf('=');
        if (separatorIndex < 0)
        {
            separatorIndex = trimmed.IndexOf(':');
        }

        // A separator at index 0, as in "=x", does not count, so the whole token becomes the key
        // with a null value.
        if (separatorIndex > 0)
        {
            key = trimmed[..separatorIndex];
            value = trimmed[(separatorIndex + 1)..];
        }
        else
        {
            key = trimmed;
        }

        return true;
    }

    public static bool TryParseBool(string? value, out bool result)
    {
        if (bool.TryParse(value, out result))
        {
            return true;
        }

        // Beyond bool.TryParse, this accepts 1/yes/y and 0/no/n in any case and with surrounding
        // spaces. Null or anything else returns false, with result set to false.
        switch (value?.Trim().ToLowerInvariant())
        {
            case "1":
            case "yes":
            case "y":
                result = true;
                return true;
            case "0":
            case "no":
            case "n":
                result = false;
                return true;
            default:
                result = false;
                return false;
        }
    }

    public static string? TrimQuotes(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        string result = value.Trim();
        if (result.Length >= 2 && result[0] == '"' && result[^1] == '"')
        {
            return result[1..^1];
        }

        return result;
    }
}
