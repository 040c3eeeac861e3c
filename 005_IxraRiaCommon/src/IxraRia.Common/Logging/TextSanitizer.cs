/*
 * Masks personal data and credentials in a string. Email addresses become a fixed marker, and the
 * quoted values of JSON password, refresh_token and access_token fields become asterisks.
 */
using System.Text.RegularExpressions;

namespace IxraRia.Common.Logging;

internal sealed class TextSanitizer
{
    private static readonly Regex EmailRegex = new(
        @"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b",
        RegexOptions.Compiled);
        
    private static readonly Regex PasswordJsonFieldRegex = new(
        @"(?<field>""password"")\s*:\s*(?<value>""(?:[^""\\]|\\.)*"")",
        RegexOptions.Compiled);

    private static readonly Regex RefreshTokenJsonFieldRegex = new(
        @"(?<field>""refresh_token"")\s*:\s*(?<value>"".+?"")",
        RegexOptions.Compiled);

    private static readonly Regex AccessTokenJsonFieldRegex = new(
        @"(?<field>""access_token"")\s*:\s*(?<value>"".+?"")",
        RegexOptions.Compiled);
        
    public string? Process(string? text)
    {
        // Null and empty input come back unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var sanitized = EmailRegex.Replace(text, "[REDACTED EMAIL]");

        // $1 keeps the field name and the spacing is rewritten to ": ", so "password" : "a\"b"
        // becomes "password": "******". Field names match case-sensitively.
        sanitized = PasswordJsonFieldRegex.Replace(sanitized, "$1: \"******\"");

        sanitized = RefreshTokenJsonFieldRegex.Replace(sanitized, "$1: \"******\"");

        sanitized = AccessTokenJsonFieldRegex.Replace(sanitized, "$1: \"******\"");

        return sanitized;
    }
}
