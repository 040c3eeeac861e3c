/*
 * Exposes the user's print-as-images preference to the printer side. Every property read fetches
 * preferences again from the user settings service, with nothing cached.
 */
using IxraRia.Application.Interfaces;
using IxraRia.Printer.External.Shared.Interfaces;

namespace IxraRia.Uploads.Application.Printing;

internal sealed class PrintPreferencesProvider : IPrintPreferencesProvider
{
    private readonly IUserSettingsService _userSettingsService;

    public PrintPreferencesProvider(IUserSettingsService userSettingsService)
    {
        _userSettingsService = userSettingsService;
    }

    public bool PrintDocumentsAsImages => _userSettingsService.GetUserPreferences().PrintDocumentsAsImages;
}
