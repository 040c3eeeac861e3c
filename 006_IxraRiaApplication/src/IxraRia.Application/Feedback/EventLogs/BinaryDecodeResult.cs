namespace IxraRia.Application.Feedback.EventLogs;

/// <summary>
/// Represents the result of attempting to decode binary data.
/// </summary>
/// <param name="Value">The decoded text when successful; otherwise the original hex string.</param>
/// <param name="IsDecoded">True if the value was successfully decoded from hex to printable text.</param>
internal readonly record struct BinaryDecodeResult(string Value, bool IsDecoded)
{
    /// <summary>
    /// Indicates successful decoding where every byte was printable ASCII.
    /// </summary>
    public static BinaryDecodeResult Decoded(string text) => new(text, true);

    /// <summary>
    /// Indicates decoding was not attempted or did not produce fully printable text.
    /// </summary>
    public static BinaryDecodeResult Raw(string hex) => new(hex, false);
}
