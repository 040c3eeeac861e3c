using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using IxraRia.Common.Crypto;
using IxraRia.Common.IO;
using IxraRia.Common.Logging;

namespace IxraRia.Common.RemoteConfig;

/// <summary>
/// The copy of the last downloaded <see cref="AppRemoteConfig"/> kept on the machine.
/// </summary>
/// <remarks>
/// The envelope carries its own timestamp rather than relying on the file's modification
/// time, which an update or a restore may rewrite.
/// </remarks>
public sealed class AppRemoteConfigCache
{
    private const string ConfigField = "config";
    private const string DownloadedAtField = "downloaded_at";

    public AppRemoteConfigCache(string path)
    {
        Path = path;
    }

    public string Path { get; }

    private static ILogger Logger => LogManager.GetLogger();

    /// <summary>
    /// The cached configuration, or <see langword="null"/> if there is no cache or its content
    /// cannot be decrypted or parsed.
    /// </summary>
    public CachedAppRemoteConfig ReadOrNull()
    {
        // A missing cache is the normal first-run case, so it is not logged.
        if (!File.Exists(Path))
            return null;

        JObject envelope;
        try
        {
            // I/O failures are not caught here and reach the caller, which may retry.
            var json = LocalStateCipher.Instance.Decrypt(AtomicFile.ReadAllBytesSharingReplace(Path));
            envelope = ParseKeepingOffsets(json) as JObject;
            // A top-level value that is not an object gives a null envelope and falls into the
            // shape warning.
            var timestamp = envelope?[DownloadedAtField];
            if (timestamp is not { Type: JTokenType.Date }
                || envelope[ConfigField] is not JObject config)
            {
                Logger.Warn("The cached remote configuration is not in the expected shape; ignoring it", Path);
                return null;
            }

            return new CachedAppRemoteConfig(
                AppRemoteConfig.FromJson(config),
                envelope.Value<DateTimeOffset>(DownloadedAtField));
        }
        catch (CryptographicException exception)
        {
            Logger.Warn(exception, "The cached remote configuration was not written by this app; ignoring it", Path);
            return null;
        }
        catch (JsonException exception)
        {
            Logger.Warn(exception, "The cached remote configuration is not valid JSON; ignoring it", Path);
            return null;
        }
    }

    /// <summary>
    /// Replaces the cached copy.
    /// </summary>
    /// <returns>The configuration as it was accepted.</returns>
    public AppRemoteConfig Write(string configJson, DateTimeOffset downloadedAt)
    {
        // Parsed and converted before the file is touched, so bad input throws and leaves the
        // previous cache in place.
        var config = AppRemoteConfig.ParseObject(configJson);
        var accepted = AppRemoteConfig.FromJson(config);

        var envelope = new JObject
        {
            { DownloadedAtField, downloadedAt },
            { ConfigField, config },
        };

        // A bare file name has no directory part and means the current directory, which needs no
        // creating.
        var directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // Encrypted with the cipher ReadOrNull decrypts with, and content it cannot decrypt is
        // ignored there.
        AtomicFile.WriteAllBytes(Path, LocalStateCipher.Instance.Encrypt(envelope.ToString(Formatting.Indented)));
        return accepted;
    }

    /// <summary>
    /// Parses the document without letting Json.NET turn every timestamp into a local
    /// <see cref="System.DateTime"/> and discard the offset written by the API.
    /// </summary>
    private static JToken ParseKeepingOffsets(string json)
    {
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.DateTimeOffset };
        return JToken.ReadFrom(reader);
    }
}

/// <summary>
/// The last downloaded configuration, with the moment it was downloaded.
/// </summary>
public sealed record CachedAppRemoteConfig(AppRemoteConfig Config, DateTimeOffset DownloadedAt);
