/*
 * Recognizes legacy printer queue names: the prefix, matched ignoring case, must be followed
 * directly by a digit, as in "prefix 3".
 */
using System;

namespace IxraRia.Printer.External.Win;

public static class LegacyLanneTecPrinter
{
    public const string NamePrefix = "LanneTec Printer ";

    public static bool IsLegacyQueueName(string? queueName)
    {
        if (string.IsNullOrEmpty(queueName) || !queueName.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A name that is only the prefix fails the length check.
        return queueName.Length > NamePrefix.Length && char.IsDigit(queueName[NamePrefix.Length]);
    }
}
