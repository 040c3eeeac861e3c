using Avalonia;
using Avalonia.Controls;

namespace IxraRia.Presentation.Controls.DragAndDrop;

/// <summary>
/// A drop target around its content: a dashed frame shows while files are dragged over it
/// (<see cref="IsDragging"/>, set by the view's drag handlers) or, with <see cref="ShowIdleBorder"/>, also while idle.
/// </summary>
public class DropZoneOverlay : ContentControl
{
    public static readonly StyledProperty<bool> IsDraggingProperty =
        AvaloniaProperty.Register<DropZoneOverlay, bool>(nameof(IsDragging));

    public static readonly StyledProperty<bool> ShowIdleBorderProperty =
        AvaloniaProperty.Register<DropZoneOverlay, bool>(nameof(ShowIdleBorder));

    public bool IsDragging
    {
        get => GetValue(IsDraggingProperty);
        set => SetValue(IsDraggingProperty, value);
    }

    public bool ShowIdleBorder
    {
        get => GetValue(ShowIdleBorderProperty);
        set => SetValue(ShowIdleBorderProperty, value);
    }
}
