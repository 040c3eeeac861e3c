using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxraRia.Common.Logging;

namespace IxraRia.Common.RemoteConfig;

/// <summary>
/// The application configuration fetched from a remote source.
/// </summary>
/// <param name="SentryLimits">Frequency limits for sending Sentry events.</param>
/// <remarks>
/// Keys that are absent or carry a value that is not a positive integer fall back to the built-in
/// defaults; such a value only warns in the log.
/// </remarks>
public sealed record AppRemoteConfig(SentryLimits SentryLimits)
{
    /// <summary>The section in which Sentry's frequency limits live.</summary>
    private const string SentrySection = "sentry";

    /// <summary>The key for the per-hour limit on events with the same content.</summary>
    private const string SameErrorPerHourField = "same_error_max_per_hour";

    /// <summary>The key for the per-day limit on events with the same content.</summary>
    private const string SameErrorPerDayField = "same_error_max_per_day";

    /// <summary>The key for the per-day limit on all events.</summary>
    private const string TotalPerDayField = "max_errors_per_day";

    /// <summary>The default configuration, built into the code.</summary>
    public static AppRemoteConfig Default { get; } = new(SentryLimits.Default);

    /// <summary>The logger used to report a document that is accepted only with gaps.</summary>
    private static IxraRia.Common.Logging.ILogger Logger => LogManager.GetLogger();

    /// <summary>Parses the configuration document; a document that is not a JSON object is rejected as a whole.</summary>
    /// <param name="json">The JSON text of the configuration document.</param>
    /// <returns>The remote configuration with defaults filled in place of missing or invalid keys.</returns>
    /// <exception cref="Newtonsoft.Json.JsonException">The document is not a JSON object.</exception>
    public static AppRemoteConfig Parse(string json)
    {
        return FromJson(ParseObject(json));
    }

    /// <summary>Parses the document's root, insisting that it is a JSON object.</summary>
    /// <param name="json">The JSON text of the configuration document.</param>
    /// <returns>The root of the document.</returns>
    /// <exception cref="Newtonsoft.Json.JsonException">The document is not a JSON object.</exception>
    internal static JObject ParseObject(string json)
    {
        // JToken.Parse rejects malformed text with JsonReaderException, which derives from
        // JsonException. Valid JSON that is an array or a scalar fails the cast and gets the same
        // exception type, so callers catch one type for both.
        return JToken.Parse(json) as JObject
               ?? throw new JsonException("The remote configuration is not a JSON object.");
    }

    /// <summary>Reads the typed configuration out of the document's root; a missing section reads as defaults.</summary>
    /// <param name="root">The root of an already parsed configuration document.</param>
    /// <returns>The remote configuration.</returns>
    internal static AppRemoteConfig FromJson(JObject root)
    {
        // A "sentry" key holding anything other than an object (array, number, JSON null) reads
        // the same as a missing section: all defaults, with no warning.
        return new AppRemoteConfig(ReadSentryLimits(root[SentrySection] as JObject));
    }

    /// <summary>Reads the Sentry limits out of the section.</summary>
    /// <param name="section">The <c>sentry</c> section; <c>null</c> when there is none.</param>
    /// <returns>The limits — the default for every key that is missing or invalid,
    /// or the built-in set as a whole when the limits break the ordering.</returns>
    private static SentryLimits ReadSentryLimits(JObject? section)
    {
        var defaults = SentryLimits.Default;
        if (section is null) return defaults;

        // Each key falls back on its own. A document with only one key gets that value combined
        // with the other two defaults, and the ordering check below runs on the combined set.
        var limits = new SentryLimits(
            ReadPositiveInt(section, SameErrorPerHourField) ?? defaults.SameErrorPerHour,
            ReadPositiveInt(section, SameErrorPerDayField) ?? defaults.SameErrorPerDay,
            ReadPositiveInt(section, TotalPerDayField) ?? defaults.TotalPerDay);
        // Example: per hour 50 with same per day 20 fails 50 ≤ 20, so the whole set is dropped,
        // including keys that were valid on their own.
        if (IsOrdered(limits)) return limits;

        Logger.Warn("The remote Sentry limits contradict each other; using the built-in ones", limits);
        return defaults;
    }

    /// <summary>Tells whether the limits are ordered: per hour ≤ same per day ≤ total per day.</summary>
    /// <param name="limits">The set to check.</param>
    private static bool IsOrdered(SentryLimits limits)
        => limits.SameErrorPerHour <= limits.SameErrorPerDay
           && limits.SameErrorPerDay <= limits.TotalPerDay;

    /// <summary>Reads a positive integer out of the section; <c>null</c> when the key is missing or malformed there.</summary>
    /// <param name="section">The section read out of.</param>
    /// <param name="field">The key name.</param>
    private static int? ReadPositiveInt(JObject section, string field)
    {
        var token = section[field];
        // Only an absent key is silent. An explicit JSON null arrives as a JValue, not as C# null,
        // so it falls through to the warning.
        if (token is null) return null;

        // Json.NET stores JSON integers as long. A string "5", a float 5.0 or an integer too big
        // for long is not a long and is rejected. The upper bound keeps the cast lossless:
        // 3000000000 is rejected rather than wrapped.
        if (token is JValue { Value: long value } && value is > 0 and <= int.MaxValue) return (int)value;

        Logger.Warn("A remote configuration value is not a positive integer; using the built-in one",
            field, token.ToString(Formatting.None));
        return null;
    }
}
