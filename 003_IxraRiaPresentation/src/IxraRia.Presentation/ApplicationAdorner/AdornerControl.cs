using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using IxraRia.Presentation.ResourceHelpers;

namespace IxraRia.Presentation.ApplicationAdorner;

/// <summary>
/// The layer <see cref="Services.AdornerService"/> lays over the app's content area: a dialog, centred over a
/// dimmed background that reports clicks on it, and a snack notification in the bottom-left corner.
/// </summary>
internal sealed class AdornerControl : Grid
{
    private readonly Border _dialogBackground;
    private readonly ContentControl _dialogHost;
    private readonly ContentControl _notificationHost;

    public AdornerControl()
    {
        _dialogBackground = new Border
        {
            Background = StaticResourcesCollection.DialogDarkBackgroundBrush,
            CornerRadius = StaticResourcesCollection.ApplicationCornerRadius ?? default,
            IsVisible = false
        };
        _dialogBackground.PointerPressed += OnBackgroundPointerPressed;

        _dialogHost = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        _notificationHost = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        Children.Add(_dialogBackground);
        Children.Add(_dialogHost);
        Children.Add(_notificationHost);
    }

    /// <summary>
    /// Runs when the user clicks the dimmed area around the dialog; null when such a click does nothing.
    /// </summary>
    public Action? OnBackgroundClick { get; set; }

    public bool HasContent => _dialogHost.Content is not null || _notificationHost.Content is not null;

    public void SetDialogContent(UserControl? dialogControl)
    {
        _dialogHost.Content = dialogControl;
        _dialogBackground.IsVisible = dialogControl is not null;
    }

    public void SetNotificationContent(UserControl? notificationControl)
    {
        _notificationHost.Content = notificationControl;
    }

    public bool ShowsNotification(UserControl notificationControl) =>
        ReferenceEquals(_notificationHost.Content, notificationControl);

    private void OnBackgroundPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, _dialogBackground))
        {
            return;
        }

        e.Handled = true;
        OnBackgroundClick?.Invoke();
    }
}
