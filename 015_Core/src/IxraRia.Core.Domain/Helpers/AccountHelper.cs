/*
 * Name utilities that break a name into searchable word parts and strip coded tokens.
 */
using System.Text.RegularExpressions;

namespace IxraRia.Core.Domain.Helpers;

public static partial class AccountHelper
{
    /// <summary>
    /// Example: "Smith and JonesCo" becomes "Smith &amp; JonesCo", giving words Smith and JonesCo.
    /// Splitting camel humps adds Jones and Co, so the union is Smith, JonesCo, Jones, Co, in
    /// first-seen order.
    /// </summary>
    public static string[] SplitName(string name)
    {
        // The connector must have a space on each side, so "Anderson" is untouched. "&" is not a
        // letter or digit, so the next match drops it.
        var normalized = AndConnectorRegex().Replace(name, "&");
        var words = LetterOrDigitRegex().Matches(normalized)
            .Select(match => match.Value)
            .ToArray();
        var humpParts = words.SelectMany(word => CamelHumpRegex().Split(word));
        // remove duplicates via union
        return words.Union(humpParts).ToArray();
    }

    /// <summary>
    /// Splitting on spaces with empty entries removed also collapses runs of spaces. Example: "Acme
    /// ABCD1234 Ltd" becomes "Acme Ltd".
    /// </summary>
    public static string RemoveCodes(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var filtered = words.Where(word => !EmbeddedCodeRegex().IsMatch(word));
        return string.Join(' ', filtered);
    }

    [GeneratedRegex(@" and ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AndConnectorRegex();

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex LetterOrDigitRegex();

    /// <summary>
    /// Splits only where an ASCII lowercase letter is followed by an uppercase one, so "ABCCorp"
    /// stays whole.
    /// </summary>
    [GeneratedRegex(@"(?<=[a-z])(?=[A-Z])")]
    private static partial Regex CamelHumpRegex();

    /// <summary>
    /// Matches a whole word only: exactly four uppercase ASCII letters followed by four digits.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{4}\d{4}$")]
    private static partial Regex EmbeddedCodeRegex();
}
