using System.Globalization;
using System.Text;

namespace IxraRia.Application.Feedback.EventLogs;

/// <summary>
/// Decodes hexadecimal binary data from Windows Event Log into readable text when bytes are printable ASCII.
/// </summary>
internal static class EventBinaryDataDecoder
{
    /// <summary>
    /// Decodes a hex string when every byte is printable ASCII or line whitespace; otherwise returns the original hex.
    /// </summary>
    public static BinaryDecodeResult DecodeIfPrintable(string hex)
    {
        // Null, empty or odd-length input cannot be split into byte pairs, so it is returned
        // unchanged as Raw.
        if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0)
        {
            return BinaryDecodeResult.Raw(hex);
        }

        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            if (!byte.TryParse(
                    hex.AsSpan(i * 2, 2),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out var b))
            {
                return BinaryDecodeResult.Raw(hex);
            }

            // A single unprintable byte rejects the whole string, so a result is never partly
            // decoded. For example, "48690A" decodes to "Hi\n".
            if (!IsPrintableAsciiOrWhitespace(b))
            {
                return BinaryDecodeResult.Raw(hex);
            }

            bytes[i] = b;
        }

        return BinaryDecodeResult.Decoded(Encoding.ASCII.GetString(bytes));
    }

    /// <summary>
    /// Accepts tab, LF, CR and space through tilde. All other control bytes and every byte above
    /// 126 fail the check.
    /// </summary>
    private static bool IsPrintableAsciiOrWhitespace(byte b) =>
        b is 0x09 or 0x0A or 0x0D || b >= 32 && b <= 126;
}
