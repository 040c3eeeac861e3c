using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using static IxraRia.Application.ApplicationContext;

namespace IxraRia.Application.Services;

/// <summary>
/// The user's preferences, kept in the settings file; a change of a preference is announced.
/// </summary>
internal sealed class UserSettingsService : IUserSettingsService
{
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _settingsLock = new();

    public event Action? InformClientsAboutUploadChanged;
    public event Action? ShowArchivedAccountsChanged;
    public event Action? PrintDocumentsAsImagesChanged;

    public UserPreferences GetUserPreferences() => ApplicationContext.GetUserPreferences();

    public void SetUserPreferences(UserPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        UserPreferences previous;
        lock (_settingsLock)
        {
            previous = ApplicationContext.GetUserPreferences();
            ApplicationContext.SetUserPreferences(preferences);
        }

        _logger.Info("User preferences saved", preferences.InformClientsAboutUpload, preferences.ShowArchivedAccounts,
            preferences.PrintDocumentsAsImages);

        if (previous.InformClientsAboutUpload != preferences.InformClientsAboutUpload)
        {
            InformClientsAboutUploadChanged?.Invoke();
        }

        if (previous.ShowArchivedAccounts != preferences.ShowArchivedAccounts)
        {
            ShowArchivedAccountsChanged?.Invoke();
        }

        if (previous.PrintDocumentsAsImages != preferences.PrintDocumentsAsImages)
        {
            PrintDocumentsAsImagesChanged?.Invoke();
        }
    }
}

/// <summary>
/// Reads the settings file again, e.g. after another instance changed it.
/// </summary>
internal sealed class UserSettingsReloader : IUserSettingsReloader
{
    public void Reload() => ApplicationContext.ReloadSettings();
}
