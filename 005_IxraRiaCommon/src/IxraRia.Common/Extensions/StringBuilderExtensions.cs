using System.Text;

namespace IxraRia.Common.Extensions;

public static class StringBuilderExtensions
{
    /// <summary>Removes the text from the end of the builder, as many times as it ends with it.</summary>
    public static StringBuilder TrimEnd(this StringBuilder builder, string text)
    {
        if (string.IsNullOrEmpty(text))
            return builder;

        while (builder.Length >= text.Length && builder.ToString(builder.Length - text.Length, text.Length) == text)
        {
            builder.Length -= text.Length;
        }

        return builder;
    }
}
