/*
 * Picks a fixed window size from the current page type and the type of the main content shown.
 * GetSize scans an ordered rule list, takes the first match, and falls back to the authentication
 * size when nothing matches.
 */
using System;
using System.Linq;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.ViewModels.MultiFileUpload;

namespace IxraRia.Presentation.Windows.Configuration;

public class ApplicationWindowSizePolicy : IApplicationWindowSizePolicy
{
    private const double AuthModeWidth = 700;
    private const double AuthModeHeight = 576;

    private const double MainModeWidth = 960;
    private const double MainModeHeight = 600;
    private const double UploadModeWidth = 860;
    private const double UploadModeHeight = 600;

    /// <summary>
    /// Min and max equal the size, so the window keeps exactly this size in this mode.
    /// </summary>
    private static readonly WindowSizeSpec AuthModeSize = new(
        Width: AuthModeWidth,
        Height: AuthModeHeight,
        MinWidth: AuthModeWidth,
        MinHeight: AuthModeHeight,
        MaxWidth: AuthModeWidth,
        MaxHeight: AuthModeHeight
    );

    private static readonly WindowSizeSpec MainModeSize = new(
        Width: MainModeWidth,
        Height: MainModeHeight,
        MinWidth: MainModeWidth,
        MinHeight: MainModeHeight,
        MaxWidth: MainModeWidth,
        MaxHeight: MainModeHeight
    );

    private static readonly WindowSizeSpec UploadModeSize = new(
        Width: UploadModeWidth,
        Height: UploadModeHeight,
        MinWidth: UploadModeWidth,
        MinHeight: UploadModeHeight,
        MaxWidth: UploadModeWidth,
        MaxHeight: UploadModeHeight
    );

    /// <summary>
    /// Order matters: the upload rule must come before the catch-all Main rule, whose null content
    /// type would otherwise also match uploads. For example, GetSize(Main,
    /// typeof(MultiFileUploadPageViewModel)) gives 860 by 600, while Main with any other content
    /// gives 960 by 600.
    /// </summary>
    private static readonly WindowSizeRule[] SizeRules =
    {
        new(GlobalAppPageType.Main, typeof(MultiFileUploadPageViewModel), UploadModeSize),
        new(GlobalAppPageType.Main, null, MainModeSize),
    };

    public WindowSizeSpec GetSize(GlobalAppPageType pageType, Type? mainContentType)
    {
        // Casting to a nullable spec makes FirstOrDefault return null on no match instead of an
        // all-zero struct, so the ?? operator can substitute AuthModeSize.
        return SizeRules
            .Where(rule =>
                rule.PageType == pageType
                && (rule.MainContentType == null || rule.MainContentType == mainContentType))
            .Select(static (WindowSizeRule rule) => (WindowSizeSpec?)rule.Size)
            .FirstOrDefault()
            ?? AuthModeSize;
    }

    private readonly record struct WindowSizeRule(
        GlobalAppPageType PageType,
        Type? MainContentType,
        WindowSizeSpec Size);
}

public readonly record struct WindowSizeSpec(
    double Width,
    double Height,
    double MinWidth,
    double MinHeight,
    double MaxWidth,
    double MaxHeight);
