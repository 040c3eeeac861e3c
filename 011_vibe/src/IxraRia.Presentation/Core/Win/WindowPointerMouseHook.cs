using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Core.Win;

/// <summary>
/// Reports the mouse presses on the main window, in screen coordinates, however its controls handle them.
/// </summary>
public sealed class WindowPointerMouseHook(IMainWindowResolver mainWindowResolver) : IGlobalMouseHook
{
    private Window? _window;
    private Action<int, int>? _onClick;

    public void SetHook(Action<int, int> onClick)
    {
        UnHook();

        _onClick = onClick;
        _window = mainWindowResolver.Resolve();
        _window?.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    public void UnHook()
    {
        _window?.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        _window = null;
        _onClick = null;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_window is null)
            return;

        var screenPoint = _window.PointToScreen(e.GetPosition(_window));
        _onClick?.Invoke(screenPoint.X, screenPoint.Y);
    }
}
