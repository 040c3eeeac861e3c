using Avalonia.Input;

namespace IxraRia.Presentation.Utils;

/// <summary>
/// Only works on <see cref="T:Avalonia.Input.PointerPressedEventArgs" /> because <see cref="T:Avalonia.Input.PointerReleasedEventArgs" />
/// and/or <see cref="T:Avalonia.Input.PointerUpdateKind" /> (<see cref="F:Avalonia.Input.PointerUpdateKind.LeftButtonReleased" />)
/// can't differentiate between mouse click and scroll.
/// </summary>
internal delegate void MouseClickEventHandler(object? sender, MouseClickEventArgs e);
