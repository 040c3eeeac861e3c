/*
 * Converts between startup arguments and ApplicationInstanceOptions. ParseOptions splits each
 * argument into key and value with CommandLineHelpers.TryParseOption and offers the pair to
 * per-key parsers in a fixed order. The first match is stored in a `with` copy of the record, so a
 * later argument for the same key overrides an earlier one. BuildArguments goes the other way,
 * writing a '/Key:value' token only for options that are set or true. Keys match ignoring case,
 * and arguments with unknown keys or unparseable values are skipped without error.
 */
using System.Text;

using IxraRia.Common.Tools;

namespace IxraRia.Configuration.Instance;

public static class ApplicationInstanceCommandLine
{
    /// <summary>
    /// Option names used both to match parsed keys and to write arguments back out.
    /// </summary>
    public const string EnableMultiInstanceKey = "EnableMultiInstance";
    public const string ApplicationInstanceIdKey = "ApplicationInstanceId";
    public const string ProfileKey = "Profile";
    public const string BaseApplicationUrlKey = "BaseApplicationUrl";
    public const string BaseAuthUrlKey = "BaseAuthUrl";
    public const string BaseCableUrlKey = "BaseCableUrl";
    public const string ReleaseStorageUrlKey = "ReleaseStorageUrl";
    public const string EnableTracingKey = "EnableTracing";
    public const string SkipPrintMonitorLaunchKey = "SkipPrintMonitorLaunch";

    /// <summary>
    /// Parses all known application instance command-line arguments in a single pass over <paramref name="args"/>.
    /// Unmatched arguments are ignored by this parser.
    /// </summary>
    public static ApplicationInstanceOptions ParseOptions(string[] args)
    {
        // With no arguments the defaults are returned; Default builds a new record on each access.
        if (args.Length == 0)
        {
            return ApplicationInstanceOptions.Default;
        }

        // Same values as Default; each matching argument then replaces one property through a
        // non-destructive `with` copy.
        var parsedOptions = new ApplicationInstanceOptions
        {
            EnableMultiInstance = false,
            InstanceId = null,
            ProfilePath = null,
            EnableTracing = false
        };

        foreach (var arg in args)
        {
            // Arguments that TryParseOption rejects are skipped rather than reported.
            if (!CommandLineHelpers.TryParseOption(arg, out var key, out var value))
            {
                continue;
            }

            // A matching key whose value fails to parse makes its parser return false. No later
            // parser accepts that key, so the argument is ignored and any earlier value for the
            // option stays in place.
            if (TryParseEnableMultiInstance(key, value, out var enableMultiInstance))
            {
                parsedOptions = parsedOptions with { EnableMultiInstance = enableMultiInstance };
                continue;
            }

            if (TryParseApplicationInstanceId(key, value, out var applicationInstanceId))
            {
                parsedOptions = parsedOptions with { InstanceId = applicationInstanceId };
                continue;
            }

            if (TryParseProfilePath(key, value, out var profilePath))
            {
                parsedOptions = parsedOptions with { ProfilePath = profilePath };
                continue;
            }

            if (TryParseBaseApplicationUrl(key, value, out var baseApplicationUrl))
            {
                parsedOptions = parsedOptions with { BaseApplicationUrl = baseApplicationUrl };
                continue;
            }

            if (TryParseBaseAuthUrl(key, value, out var baseAuthUrl))
            {
                parsedOptions = parsedOptions with { BaseAuthUrl = baseAuthUrl };
                continue;
            }

            if (TryParseBaseCableUrl(key, value, out var baseCableUrl))
            {
                parsedOptions = parsedOptions with { BaseCableUrl = baseCableUrl };
                continue;
            }

            // Release storage has no wrapper method and calls the shared string parser directly,
            // with the same trimming and blank checks.
            if (TryParseStringOption(key, value, ReleaseStorageUrlKey, out var releaseStorageUrl))
            {
                parsedOptions = parsedOptions with { ReleaseStorageUrl = releaseStorageUrl };
                continue;
            }

            if (TryParseEnableTracing(key, value, out var enableTracing))
            {
                parsedOptions = parsedOptions with { EnableTracing = enableTracing };
                continue;
            }

            if (TryParseSkipPrintMonitorLaunch(key, value, out var skipPrintMonitorLaunch))
            {
                // Last parser in the chain, so no continue is needed.
                parsedOptions = parsedOptions with { SkipPrintMonitorLaunch = skipPrintMonitorLaunch };
            }
        }

        return parsedOptions;
    }

    /// <summary>
    /// Builds a command-line string from application instance options.
    /// </summary>
    public static string BuildArguments(ApplicationInstanceOptions options, string? baseArguments = null)
    {
        // Trimmed base arguments come first, and option tokens follow in a fixed order regardless
        // of the order they were parsed in.
        StringBuilder builder = new();
        if (!String.IsNullOrWhiteSpace(baseArguments))
            builder.Append(baseArguments.Trim());

        // Boolean options are written only when true, so false values produce no token.
        if (options.EnableMultiInstance)
            AppendArgument("/EnableMultiInstance:true", builder);

        if (options.InstanceId.HasValue)
            AppendArgument($"/{ApplicationInstanceIdKey}:{options.InstanceId.Value.ToString("D", System.Globalization.CultureInfo.InvariantCulture)}", builder);

        if (!string.IsNullOrWhiteSpace(options.ProfilePath))
        {
            var profilePath = options.ProfilePath!;
            // Quoting keeps a path with spaces as one token: C:\My Profiles\a becomes
            // /Profile:"C:\My Profiles\a".
            if (profilePath.Contains(' '))
                profilePath = $"\"{profilePath}\"";
            AppendArgument($"/{ProfileKey}:{profilePath}", builder);
        }

        // URL values are written as stored, without quoting.
        if (!string.IsNullOrWhiteSpace(options.BaseApplicationUrl))
            AppendArgument($"/{BaseApplicationUrlKey}:{options.BaseApplicationUrl}", builder);

        if (!string.IsNullOrWhiteSpace(options.BaseAuthUrl))
            AppendArgument($"/{BaseAuthUrlKey}:{options.BaseAuthUrl}", builder);

        if (!string.IsNullOrWhiteSpace(options.BaseCableUrl))
            AppendArgument($"/{BaseCableUrlKey}:{options.BaseCableUrl}", builder);

        if (!string.IsNullOrWhiteSpace(options.ReleaseStorageUrl))
            AppendArgument($"/{ReleaseStorageUrlKey}:{options.ReleaseStorageUrl}", builder);

        if (options.EnableTracing)
            AppendArgument($"/{EnableTracingKey}:true", builder);

        if (options.SkipPrintMonitorLaunch)
            AppendArgument($"/{SkipPrintMonitorLaunchKey}:true", builder);

        return builder.ToString();
    }

    private static bool TryParseEnableMultiInstance(string key, string? value, out bool enableMultiInstance)
    {
        // The out value is assigned before the key check because every return path must set it;
        // callers ignore it when false is returned.
        enableMultiInstance = false;

        if (!key.Equals(EnableMultiInstanceKey, StringComparison.OrdinalIgnoreCase))
            return false;

        // A key given without a value (value null) counts as true.
        if (value is null)
        {
            enableMultiInstance = true;
            return true;
        }

        // Otherwise the result comes from TryParseBool; if it rejects the text, this returns false
        // and the argument is dropped.
        return CommandLineHelpers.TryParseBool(value, out enableMultiInstance);
    }

    private static bool TryParseApplicationInstanceId(string key, string? value, out Guid applicationInstanceId)
    {
        applicationInstanceId = Guid.Empty;

        if (!key.Equals(ApplicationInstanceIdKey, StringComparison.OrdinalIgnoreCase))
            return false;

        // Blank or non-GUID values are rejected; Guid.TryParse accepts the usual GUID text forms,
        // with or without braces and hyphens.
        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (!Guid.TryParse(value, out var parsedGuid))
            return false;

        applicationInstanceId = parsedGuid;
        return true;
    }

    private static bool TryParseProfilePath(string key, string? value, out string profilePath)
    {
        profilePath = string.Empty;

        if (!key.Equals(ProfileKey, StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        // The quote trimming here matches BuildArguments, which wraps paths containing spaces in
        // quotes; a value that is blank after trimming is rejected.
        var trimmedPath = CommandLineHelpers.TrimQuotes(value);
        if (string.IsNullOrWhiteSpace(trimmedPath))
            return false;

        profilePath = trimmedPath;
        return true;
    }

    private static bool TryParseBaseApplicationUrl(string key, string? value, out string baseApplicationUrl)
    {
        return TryParseStringOption(key, value, BaseApplicationUrlKey, out baseApplicationUrl);
    }

    private static bool TryParseBaseAuthUrl(string key, string? value, out string baseAuthUrl)
    {
        return TryParseStringOption(key, value, BaseAuthUrlKey, out baseAuthUrl);
    }

    private static bool TryParseBaseCableUrl(string key, string? value, out string baseCableUrl)
    {
        return TryParseStringOption(key, value, BaseCableUrlKey, out baseCableUrl);
    }

    private static bool TryParseEnableTracing(string key, string? value, out bool enableTracing)
    {
        enableTracing = false;

        if (!key.Equals(EnableTracingKey, StringComparison.OrdinalIgnoreCase))
            return false;

        if (value is null)
        {
            enableTracing = true;
            return true;
        }

        return CommandLineHelpers.TryParseBool(value, out enableTracing);
    }

    private static bool TryParseSkipPrintMonitorLaunch(string key, string? value, out bool skipPrintMonitorLaunch)
    {
        skipPrintMonitorLaunch = false;

        if (!key.Equals(SkipPrintMonitorLaunchKey, StringComparison.OrdinalIgnoreCase))
            return false;

        if (value is null)
        {
            skipPrintMonitorLaunch = true;
            return true;
        }

        return CommandLineHelpers.TryParseBool(value, out skipPrintMonitorLaunch);
    }

    private static bool TryParseStringOption(string key, string? value, string expectedKey, out string parsedValue)
    {
        // Shared parser for string options: the key must equal expectedKey ignoring case, and the
        // value must stay non-blank after TrimQuotes, or false is returned with an empty out
        // value.
        parsedValue = string.Empty;

        if (!key.Equals(expectedKey, StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        var trimmedValue = CommandLineHelpers.TrimQuotes(value);
        if (string.IsNullOrWhiteSpace(trimmedValue))
            return false;

        parsedValue = trimmedValue;
        return true;
    }

    private static void AppendArgument(string arg, StringBuilder builder)
    {
        // A separator is added only after existing content, so output never starts with a space;
        // with no base arguments and only tracing on, the result is exactly /EnableTracing:true.
        if (builder.Length > 0)
        {
            builder.Append(' ');
        }

        builder.Append(arg);
    }
}
