/*
 * Implements IApplicationSetup by exposing the application folder, three base URLs and the update
 * configuration. The URLs are parsed from instance options once per object. UpdateConfig asks the
 * provider again on every read.
 */
using IxraRia.Application.Interfaces;
using IxraRia.Configuration.Instance;
using ApplicationContext = IxraRia.Application.ApplicationContext;

namespace IxraRia.Application.ApplicationInfo;


internal class DefaultApplicationSetup(
    IUpdateConfigProvider updateConfigProvider
) : IApplicationSetup
{
    private readonly IUpdateConfigProvider _updateConfigProvider = updateConfigProvider;

    private readonly Uri? _baseApplicationUrl = TryParseUri(ApplicationInstanceContext.Options.BaseApplicationUrl);
    private readonly Uri? _baseAuthUrl = TryParseUri(ApplicationInstanceContext.Options.BaseAuthUrl);
    private readonly Uri? _baseCableUrl = TryParseUri(ApplicationInstanceContext.Options.BaseCableUrl);

    public string ApplicationFolder => ApplicationContext.AppData.AppFolder;

    public Uri? BaseApplicationUrl => _baseApplicationUrl;

    public Uri? BaseAuthUrl => _baseAuthUrl;

    public Uri? BaseCableUrl => _baseCableUrl;

    public UpdateConfig UpdateConfig => _updateConfigProvider.GetConfig();

    /// <summary>
    /// Yields null for null, relative or unparseable text instead of throwing, which is why the URL
    /// properties are nullable.
    /// </summary>
    private static Uri? TryParseUri(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;
    }
}
