/*
 * Turns raw startup arguments into validated ApplicationInstanceOptions. It parses them with
 * ApplicationInstanceCommandLine and requires an instance id and a profile path in multi-instance
 * mode. It makes the profile path absolute and creates its directory, normalizes the application,
 * auth and release-storage URL overrides, and clears the instance id outside multi-instance mode.
 * Every validation or profile-directory failure surfaces as ApplicationInstanceOptionsException.
 */
namespace IxraRia.Configuration.Instance;

/// <summary>
/// Builds immutable <see cref="ApplicationInstanceOptions"/> from raw startup arguments.
/// </summary>
public static class ApplicationInstanceOptionsBuilder
{
    /// <summary>
    /// Parses and normalizes startup arguments into immutable instance options.
    /// </summary>
    public static ApplicationInstanceOptions BuildFromCommandLineArgs(string[] args)
    {
        var options = ApplicationInstanceCommandLine.ParseOptions(args);

        // These checks see parsed values, so a GUID that failed to parse arrives here as a missing
        // id.
        if (options.EnableMultiInstance)
        {
            if (!options.InstanceId.HasValue)
            {
                throw new ApplicationInstanceOptionsException(
                    "Multi-instance mode requires a valid ApplicationInstanceId (GUID).");
            }

            if (string.IsNullOrWhiteSpace(options.ProfilePath))
            {
                throw new ApplicationInstanceOptionsException(
                    "Multi-instance mode requires a non-empty /Profile path.");
            }
        }

        if (!string.IsNullOrWhiteSpace(options.ProfilePath))
        {
            try
            {
                // Relative paths resolve against the process's current directory, e.g. profiles\a
                // run from C:\app becomes C:\app\profiles\a, and that absolute form replaces the
                // stored path.
                var fullProfilePath = Path.GetFullPath(options.ProfilePath);
                if (!Directory.Exists(fullProfilePath))
                {
                    Directory.CreateDirectory(fullProfilePath);
                }

                options = options with { ProfilePath = fullProfilePath };
            }
            catch (Exception ex)
            {
                // Any exception, from path resolution or directory creation, is wrapped with the
                // original kept as the inner exception.
                throw new ApplicationInstanceOptionsException(
                    $"Failed to initialize profile directory '{options.ProfilePath}': {ex.Message}",
                    ex);
            }
        }

        var normalizedBaseApplicationUri = ParseAbsoluteUriOrThrow(
            options.BaseApplicationUrl,
            nameof(options.BaseApplicationUrl));

        var normalizedBaseAuthUri = ParseAbsoluteUriOrThrow(options.BaseAuthUrl, nameof(options.BaseAuthUrl));
        var normalizedReleaseStorageUri = ParseAbsoluteUriOrThrow(options.ReleaseStorageUrl, nameof(options.ReleaseStorageUrl));

        options = options with
        {
            BaseApplicationUrl = normalizedBaseApplicationUri?.AbsoluteUri,
            BaseAuthUrl = normalizedBaseAuthUri?.AbsoluteUri,
            ReleaseStorageUrl = normalizedReleaseStorageUri?.AbsoluteUri,
        };

        // An instance id is kept only in multi-instance mode, so later code can rely on InstanceId
        // alone.
        if (options is { EnableMultiInstance: false, InstanceId: not null })
        {
            options = options with { InstanceId = null };
        }

        return options;
    }

    private static Uri? ParseAbsoluteUriOrThrow(string? value, string argumentName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            string.IsNullOrWhiteSpace(uri.Scheme) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new ApplicationInstanceOptionsException(
                $"Invalid '/{argumentName}' value '{value}'. Expected an absolute URL.");
        }

        return uri;
    }
}

public sealed class ApplicationInstanceOptionsException : Exception
{
    public ApplicationInstanceOptionsException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
