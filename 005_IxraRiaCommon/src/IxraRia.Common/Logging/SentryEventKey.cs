using System.Security.Cryptography;
using System.Text;
using Sentry;

namespace IxraRia.Common.Logging;

/// <summary>
/// Recognises the same error across events and runs: by the types of its exceptions and the places in the
/// code they were thrown from, or by the message template and logger of an event without an exception, never
/// by the text of the event, which changes with every run.
/// </summary>
internal static class SentryEventKey
{
    public static string Compute(SentryEvent sentryEvent)
    {
        var key = new StringBuilder();

        if (sentryEvent.Exception is { } exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                key.Append(current.GetType().FullName).Append('@').Append(ThrowSite(current)).Append('|');
            }
        }
        else if (sentryEvent.SentryExceptions?.Any() == true)
        {
            foreach (var sentryException in sentryEvent.SentryExceptions)
            {
                var frame = sentryException.Stacktrace?.Frames.LastOrDefault(f => f.InApp == true)
                    ?? sentryException.Stacktrace?.Frames.LastOrDefault();
                key.Append(sentryException.Type).Append('@').Append(frame?.Module).Append('.').Append(frame?.Function).Append('|');
            }
        }
        else
        {
            key.Append(sentryEvent.Logger).Append('|').Append(sentryEvent.Message?.Message ?? sentryEvent.Message?.Formatted);
        }

        key.Append(sentryEvent.Level);

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString())));
    }

    private static string ThrowSite(Exception exception)
    {
        var method = exception.TargetSite;
        return method == null ? string.Empty : $"{method.DeclaringType?.FullName}.{method.Name}";
    }
}
