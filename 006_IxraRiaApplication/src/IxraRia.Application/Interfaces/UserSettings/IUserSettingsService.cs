/*
 * Reads and writes user preferences and raises a separate event for each of three specific
 * preference changes; IUserSettingsReloader reloads the settings on demand.
 */
using static IxraRia.Application.ApplicationContext;

namespace IxraRia.Application.Interfaces;

public interface IUserSettingsReloader
{
    void Reload();
}


public interface IUserSettingsService
{
    event Action? InformClientsAboutUploadChanged;
    event Action? ShowArchivedAccountsChanged;
    event Action? PrintDocumentsAsImagesChanged;
    void SetUserPreferences(UserPreferences preferences);
    UserPreferences GetUserPreferences();
}
