/*
 * Records one exception level with a link to its inner record, and renders the whole chain as
 * text. It writes each type and message first, nesting inner ones with an arrow marker, then each
 * stack trace under a short type header.
 */
using System.Text;

namespace IxraRia.Common.Logging.Diagnostics;

[System.Diagnostics.DebuggerDisplay("{ToString()}")]
public record LoggingException(string CategoryName, string LogLevel, string Type, string Message, string? StackTrace, LoggingException? InnerException)
{
    /// <summary>
    /// Keeps the text after the last dot, so System.IO.IOException becomes IOException.
    /// </summary>
    public string SimpleType => Type.Split('.').LastOrDefault() ?? string.Empty;

    public override string ToString()
    {
        var sb = new StringBuilder();

        FormatTypeMessage(sb);
        // For an outer InvalidOperationException wrapping an IOException, this adds the outer
        // trace, then a line reading --IOException, then the inner trace.
        FormatStackTrace(sb);

        return sb.ToString();
    }

    private void FormatTypeMessage(StringBuilder builder)
    {
        var exception = this;

        builder.Append(exception.Type);
        builder.Append(" : ");
        builder.Append(exception.Message);

        while (true)
        {
            exception = exception.InnerException;
            if (exception is null) return;

            builder.AppendLine();
            builder.Append("  ----> ");
            builder.Append(exception.Type);
            builder.Append(" : ");
            builder.Append(exception.Message);
        }
    }
    
    private void FormatStackTrace(StringBuilder builder)
    {
        var exception = this;

        if (exception.StackTrace is not null)
        {
            builder.AppendLine();
            builder.Append(exception.StackTrace);
        }

        while (true)
        {
            exception = exception.InnerException;
            if (exception is null) return;

            builder.AppendLine();
            builder.Append("--");
            builder.AppendLine(exception.SimpleType);

            // An inner level without a trace leaves only its header line.
            if (exception.StackTrace is not null)
            {
                builder.Append(exception.StackTrace);
            }
        }
    }
}
