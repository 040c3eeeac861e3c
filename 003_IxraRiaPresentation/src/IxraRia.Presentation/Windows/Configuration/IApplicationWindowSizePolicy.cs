using System;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.Windows.Configuration;

/// <summary>
/// Presentation-layer policy that sizes the main application window per screen.
/// </summary>
public interface IApplicationWindowSizePolicy
{
    /// <summary>
    /// The size depends on both the page type and the main content's runtime type.
    /// </summary>
    WindowSizeSpec GetSize(GlobalAppPageType pageType, Type mainContentType);
}
