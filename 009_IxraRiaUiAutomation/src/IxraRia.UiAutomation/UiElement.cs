namespace IxraRia.UiAutomation;

/// <summary>Value snapshot of a single element's structural state.</summary>
/// <param name="IsVisible">Whether the element is visible.</param>
/// <param name="IsEnabled">Whether the element is enabled.</param>
/// <param name="IsFocused">Whether the element holds keyboard focus.</param>
/// <param name="Text">The control's plain text, or <c>null</c> when it has none.</param>
public sealed record UiElement(bool IsVisible, bool IsEnabled, bool IsFocused, string? Text);

/// <summary>Value snapshot of a single list item.</summary>
/// <param name="Text">The item's text, or <c>null</c> when it has none.</param>
/// <param name="IsSelected">Whether the item is currently selected.</param>
public sealed record UiListItem(string? Text, bool IsSelected);

/// <summary>Value snapshot of a scroll container's scroll position.</summary>
/// <param name="OffsetY">Current vertical offset.</param>
/// <param name="ExtentHeight">Total scrollable extent height.</param>
/// <param name="ViewportHeight">Visible viewport height.</param>
public sealed record UiScrollOffset(double OffsetY, double ExtentHeight, double ViewportHeight);

/// <summary>Value snapshot of a tooltip.</summary>
/// <param name="IsOpen">Whether the tooltip is visible.</param>
/// <param name="Text">The tooltip text, or <c>null</c> when there is none.</param>
public sealed record UiToolTipInfo(bool IsOpen, string? Text);

/// <summary>Value snapshot of a window.</summary>
/// <param name="IsVisible">Whether the window is visible.</param>
/// <param name="X">Left edge, in screen coordinates.</param>
/// <param name="Y">Top edge, in screen coordinates.</param>
/// <param name="Width">Width.</param>
/// <param name="Height">Height.</param>
/// <param name="CanResize">Whether the window can be resized.</param>
/// <param name="State">The window's state.</param>
public sealed record UiWindowInfo(
    bool IsVisible,
    double X,
    double Y,
    double Width,
    double Height,
    bool CanResize,
    UiWindowState State);
