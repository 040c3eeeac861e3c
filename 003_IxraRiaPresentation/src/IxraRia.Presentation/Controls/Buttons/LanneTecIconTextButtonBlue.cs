/*
 * A Button with a StreamGeometry icon and a text string held as styled properties. The Grey
 * variant inherits both.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace IxraRia.Presentation.Controls.Buttons
{
    public class LanneTecIconTextButtonBlue : Button
    {
        /// <summary>
        /// Only path geometry fits this icon type, unlike the object-typed icons on the other
        /// buttons. It has no default, so it is null until assigned.
        /// </summary>
        public static readonly StyledProperty<StreamGeometry> IconProperty =
            AvaloniaProperty.Register<LanneTecIconTextButtonBlue, StreamGeometry>(nameof(Icon));

        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<LanneTecIconTextButtonBlue, string>(nameof(Text));

        public StreamGeometry Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
    }
}
