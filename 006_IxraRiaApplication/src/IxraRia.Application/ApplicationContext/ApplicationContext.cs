/*
 * Keeps the user's stored session and settings in memory, loaded once by the static constructor
 * from two encrypted JSON files in the application folder. The session file goes through
 * UserBoundTextFileEncryptor.Default and the settings file through TextFileEncryptor, both with
 * the same password. The mutators only change the in-memory objects. SetUserPreferences writes the
 * settings file at once, while session changes and login history reach disk only when Save is
 * called. On load, a file that does not decrypt or whose version differs from the current one is
 * deleted, and an empty default object takes its place. A session file left by an earlier build is
 * read once through TakeLegacySession and then removed.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using IxraRia.Common.Crypto;
using IxraRia.Common.Extensions;
using IxraRia.Common.IO;
using IxraRia.Common.Logging;

namespace IxraRia.Application;

public static partial class ApplicationContext
{
    /// <summary>
    /// Password handed to every encrypt and decrypt call for both files, so changing it makes
    /// existing files unreadable and they are dropped on the next load.
    /// </summary>
    internal const string SettingsFilePwd = "<settings-file-password>";

    private static readonly string SettingsFileName;
    private static readonly string SessionsFileName;
    private static readonly string SettingsFileExtension;
    private static readonly string SessionsFileExtension;
    private static readonly string SettingsFilePath;

    private static readonly string SessionsFilePath;
    private static readonly string LegacySessionsFilePath;
    private static readonly ILogger _logger;

    private static StoredSessions? _storedSessions;
    private static StoredUserSettings? _storedUserSettings;

    /// <summary>
    /// Reading AppData.AppFolder runs AppData's static constructor first, so the folder exists
    /// before any path is built. _logger must be set before the two loads because both can log a
    /// warning.
    /// </summary>
    static ApplicationContext()
    {
        SettingsFileName = "LanneTecSettings";
        SessionsFileName = "LanneTecSessions";
        SettingsFileExtension = ".cfg";
        SessionsFileExtension = ".udata";
        SettingsFilePath = AppData.AppFolder.Combine(SettingsFileName + SettingsFileExtension);
        SessionsFilePath = AppData.AppFolder.Combine(SessionsFileName + SessionsFileExtension);
        // Sessions name with the settings extension, the name under which an earlier build kept
        // its session file.
        LegacySessionsFilePath = AppData.AppFolder.Combine(SessionsFileName + SettingsFileExtension);
        _logger = LogManager.GetLogger();
        _storedSessions = LoadSessions();
        _storedUserSettings = LoadSettings();
    }

    /// <summary>
    /// Returns the legacy session only if the file decrypts, parses and carries version 2;
    /// otherwise it returns null. The finally block deletes the file on every path once it exists,
    /// including a successful read, a version mismatch and an exception that is not caught here, so
    /// the migration happens at most once.
    /// </summary>
    internal static CurrentSession? TakeLegacySession()
    {
        if (!File.Exists(LegacySessionsFilePath)) return null;

        try
        {
            var json = TextFileEncryptor.DecryptFromFile(LegacySessionsFilePath, SettingsFilePwd);
            var legacy = JsonConvert.DeserializeObject<StoredSessions>(json);
            return legacy?.Version == StoredSessions.CurrentSettingsVersion ? legacy.Session : null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            _logger.Warn(ex, "The session file of an earlier build does not open and is dropped.");
            return null;
        }
        finally
        {
            DeleteLegacySessionFile();
        }
    }

    /// <summary>
    /// File.Delete does not throw when the file is absent. A locked or denied file is only logged
    /// and left in place for a later attempt.
    /// </summary>
    internal static void DeleteLegacySessionFile()
    {
        try
        {
            File.Delete(LegacySessionsFilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warn(ex, "The session file of an earlier build could not be deleted yet.", LegacySessionsFilePath);
        }
    }

    internal static void ReloadSettings()
    {
        _storedUserSettings = LoadSettings();
    }

    internal static void ReloadSessions()
    {
        _storedSessions = LoadSessions();
    }

    /// <summary>
    /// The null-forgiving operator holds because LoadSessions never returns null. The change stays
    /// in memory until Save.
    /// </summary>
    internal static void UpdateSession(CurrentSession session)
    {
        _storedSessions!.Session = session;
    }

    internal static void ClearSessions()
    {
        _storedSessions!.Session = null;
    }

    internal static CurrentSession? GetCurrentSession()
    {
        return _storedSessions!.Session;
    }

    /// <summary>
    /// Keeps a single record per firm, creating missing containers first. Example: with firm 7
    /// recorded at date A, a call with (7, B) overwrites the date to B, while (9, C) appends a
    /// second record. The change is not written to disk here.
    /// </summary>
    internal static void AddNewLoginHistoryRecord(long firmId, DateTime loginDate)
    {
        if (_storedUserSettings == null) return;

        if (_storedUserSettings.UserRelatedSettings == null)
        {
            _storedUserSettings.UserRelatedSettings = new UserRelatedSettings();
        }

        if (_storedUserSettings.UserRelatedSettings.LoginHistory == null)
        {
            _storedUserSettings.UserRelatedSettings.LoginHistory = new List<LoginInfo>();
        }

        var loginHistory = _storedUserSettings.UserRelatedSettings.LoginHistory;
        var checkExistingFirmLoginRecord = loginHistory.FirstOrDefault(h => h.FirmId == firmId);

        if (checkExistingFirmLoginRecord != null)
        {
            checkExistingFirmLoginRecord.LoginDate = loginDate;
        }
        else
        {
            loginHistory.Add(new LoginInfo
            {
                FirmId = firmId,
                LoginDate = loginDate
            });
        }
    }

    /// <summary>
    /// Returns null when the settings, the history or a record for this firm is missing.
    /// </summary>
    internal static DateTime? GetLastFirmLoginDate(long firmId)
    {
        var loginHistory = _storedUserSettings?.UserRelatedSettings?.LoginHistory;
        var loginInfo = loginHistory?.FirstOrDefault(h => h.FirmId == firmId);
        if (loginInfo != null)
        {
            return loginInfo.LoginDate;
        }

        return null;
    }

    /// <summary>
    /// Stores the caller's instance by reference and writes the settings file immediately.
    /// </summary>
    internal static void SetUserPreferences(UserPreferences preferences)
    {
        if (_storedUserSettings == null) return;

        if (_storedUserSettings.UserRelatedSettings == null)
        {
            _storedUserSettings.UserRelatedSettings = new UserRelatedSettings();
        }

        _storedUserSettings.UserRelatedSettings.UserPreferences = preferences;

        SaveUserSettings();
    }

    /// <summary>
    /// Returns a copy, so edits by the caller do not reach the stored settings until they are
    /// passed back through SetUserPreferences. With nothing stored, the defaults are upload notices
    /// on, archived accounts and image printing off, and no window size.
    /// </summary>
    internal static UserPreferences GetUserPreferences()
    {
        var preferences = _storedUserSettings?.UserRelatedSettings?.UserPreferences;

        if (preferences == null)
        {
            return new UserPreferences
            {
                InformClientsAboutUpload = true,
                ShowArchivedAccounts = false,
                PrintDocumentsAsImages = false
            };
        }

        return new UserPreferences
        {
            InformClientsAboutUpload = preferences.InformClientsAboutUpload,
            ShowArchivedAccounts = preferences.ShowArchivedAccounts,
            PrintDocumentsAsImages = preferences.PrintDocumentsAsImages,
            AppWidth = preferences.AppWidth,
            AppHeight = preferences.AppHeight
        };
    }

    /// <summary>
    /// Always writes both files, the session file first.
    /// </summary>
    internal static void Save()
    {
        SaveSessions();
        SaveUserSettings();
    }

    private static void SaveSessions()
    {
        var json = JsonConvert.SerializeObject(_storedSessions);
        UserBoundTextFileEncryptor.Default.EncryptToFile(SessionsFilePath, json, SettingsFilePwd);
    }

    private static void SaveUserSettings()
    {
        var json = JsonConvert.SerializeObject(_storedUserSettings);
        TextFileEncryptor.EncryptToFile(SettingsFilePath, json, SettingsFilePwd);
    }

    /// <summary>
    /// Always yields a non-null object, which GetCurrentSession and the other session methods rely
    /// on. A missing file gives a fresh version-2 object with no session. A file that does not
    /// decrypt for this user, is null, or has another version is deleted, and the fresh object is
    /// used, so a version-1 file is discarded rather than migrated.
    /// </summary>
    private static StoredSessions LoadSessions()
    {
        var result = new StoredSessions();

        if (!File.Exists(SessionsFilePath)) return result;

        string json;

        try
        {
            json = UserBoundTextFileEncryptor.Default.DecryptFromFile(SessionsFilePath, SettingsFilePwd);
        }
        catch (CryptographicException ex)
        {
            _logger.Warn(ex, "The stored session does not open for this user and is dropped.");
            File.Delete(SessionsFilePath);
            return result;
        }

        var settings = JsonConvert.DeserializeObject<StoredSessions>(json);

        if (settings?.Version == StoredSessions.CurrentSettingsVersion)
        {
            result = settings;
        }
        else
        {
            File.Delete(SessionsFilePath);
        }

        return result;
    }

    /// <summary>
    /// Follows the same rules as LoadSessions against version 1, but a file that decrypts to
    /// malformed JSON is also caught and deleted.
    /// </summary>
    private static StoredUserSettings LoadSettings()
    {
        var result = new StoredUserSettings();

        if (!File.Exists(SettingsFilePath)) return result;

        StoredUserSettings? storedUserSettings;

        try
        {
            var json = TextFileEncryptor.DecryptFromFile(SettingsFilePath, SettingsFilePwd);
            storedUserSettings = JsonConvert.DeserializeObject<StoredUserSettings>(json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            _logger.Warn(ex, "The stored settings do not open and are dropped.");
            File.Delete(SettingsFilePath);
            return result;
        }

        if (storedUserSettings?.Version == StoredUserSettings.CurrentSettingsVersion)
        {
            result = storedUserSettings;
        }
        else
        {
            File.Delete(SettingsFilePath);
        }

        return result;
    }
}

public static partial class ApplicationContext
{
/// <summary>
/// Session data serialized under snake_case names. Firm and Login can only be set through the
/// constructor or by deserialization.
/// </summary>
public class CurrentSession(string firm, string host, string login)
{
    [JsonProperty("session_id")] public long Id { get; set; }
    [JsonProperty("host")] public string Host { get; set; } = host;
    [JsonProperty("firm")] public string Firm { get; private set; } = firm;
    [JsonProperty("login")] public string Login { get; private set; } = login;
    [JsonProperty("access_token")] public string? AccessToken { get; set; }
    [JsonProperty("auth_token_id")] public string? AuthTokenId { get; set; }
    [JsonProperty("refresh_token_id")] public string? RefreshToken { get; set; }
    [JsonProperty("login_date")] public string? LoginDate { get; set; }
    [JsonProperty("session_interval")] public int? SessionInterval { get; set; }
    [JsonProperty("logon_session_id")] public string? LogonSessionId { get; set; }
    [JsonProperty("keep_signed_in")] public bool KeepSignedIn { get; set; }
    [JsonProperty("is_session_paused")] public bool IsSessionPaused { get; set; }
    [JsonProperty("session_pause_expires_at")] public string? SessionPauseExpiresAt { get; set; }
}

internal class StoredSessions
{
    public static int CurrentSettingsVersion => 2;
    /// <summary>
    /// When a stored file has no "version" field, this initializer leaves Version at the current
    /// value, so the file passes the load check.
    /// </summary>
    [JsonProperty("version")] internal int Version { get; set; } = CurrentSettingsVersion;

    [JsonProperty("session")] internal CurrentSession? Session { get; set; }
}

internal class StoredUserSettings
{
    public static int CurrentSettingsVersion => 1;

    [JsonProperty("version")] internal int Version { get; set; } = CurrentSettingsVersion;

    [JsonProperty("userRelatedSettings")] internal UserRelatedSettings? UserRelatedSettings { get; set; }
}

internal class UserRelatedSettings
{
    [JsonProperty("loginHistory")] internal List<LoginInfo>? LoginHistory { get; set; }
    [JsonProperty("userPreferences")] internal UserPreferences? UserPreferences { get; set; }
}

internal class LoginInfo
{
    [JsonProperty("firmId")] internal long FirmId { get; set; }

    [JsonProperty("loginDate")] internal DateTime LoginDate { get; set; }
}

public class UserPreferences
{
    [JsonProperty("informClientsAboutUpload")]
    public bool InformClientsAboutUpload { get; set; }

    [JsonProperty("showArchivedAccounts")] public bool ShowArchivedAccounts { get; set; }
    [JsonProperty("appWidth")] public double? AppWidth { get; set; }
    [JsonProperty("appHeight")] public double? AppHeight { get; set; }
    [JsonProperty("printDocumentsAsImages")]
    public bool PrintDocumentsAsImages { get; set; }
}

/// <summary>
/// Builds folder paths for per-firm, per-user data under the application folder.
/// </summary>
public static class FirmUserStorage
{
    public const string RootFolderName = "fu";

    /// <summary>
    /// Application data folder used to store firm user-related data
    /// </summary>
    public static string RootFolder => AppData.AppFolder.Combine(RootFolderName);

    /// <summary>
    /// Example: firm "acme" and user "42" give the key "acme-42".
    /// </summary>
    public static string ProfileKey(string firm, string userId)
        => firm + '-' + userId;

    /// <summary>
    /// Throws on a null or empty argument. The key is passed through MakeValidFileName before it is
    /// joined to the root, so characters that are not allowed in a file name do not end up in the
    /// path.
    /// </summary>
    public static string ProfileFolder(string firmUserRootFolder, string profileKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(firmUserRootFolder);
        ArgumentException.ThrowIfNullOrEmpty(profileKey);
        return firmUserRootFolder.Combine(FileUtils.MakeValidFileName(profileKey));
    }
}

/// <summary>
/// Both string members are required, so an object initializer must set them.
/// </summary>
internal class SessionUser
{
    [JsonProperty("actor_type")] public required string ActorType { get; set; }

    [JsonProperty("email")] public required string Email { get; set; }

    [JsonProperty("user_id")] public long Id { get; set; }
}
}
