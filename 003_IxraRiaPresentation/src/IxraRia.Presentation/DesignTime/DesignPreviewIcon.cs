/*
 * Templated control carrying a title and a piece of content, with ContentWidth and ContentHeight
 * to size that content; its control template decides how these are drawn.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Metadata;

namespace IxraRia.Presentation.DesignTime;

public class DesignPreviewIcon : TemplatedControl
{
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<DesignPreviewIcon, string>(nameof(Title));

    public static readonly StyledProperty<object> ContentProperty =
        AvaloniaProperty.Register<DesignPreviewIcon, object>(nameof(Content));

    /// <summary>
    /// ContentWidth and ContentHeight both start at 20 until a style, binding or setter gives
    /// another value.
    /// </summary>
    public static readonly StyledProperty<double> ContentWidthProperty =
        AvaloniaProperty.Register<DesignPreviewIcon, double>(nameof(ContentWidth), 20);

    public static readonly StyledProperty<double> ContentHeightProperty =
        AvaloniaProperty.Register<DesignPreviewIcon, double>(nameof(ContentHeight), 20);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// [Content] sends an element written as the control's XAML child into this property, so no
    /// explicit Content attribute is needed.
    /// </summary>
    [Content]
    public object Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public double ContentWidth
    {
        get => GetValue(ContentWidthProperty);
        set => SetValue(ContentWidthProperty, value);
    }

    public double ContentHeight
    {
        get => GetValue(ContentHeightProperty);
        set => SetValue(ContentHeightProperty, value);
    }
}
