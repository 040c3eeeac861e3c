/*
 * A Button extended with styled properties for icon content, icon size and an error flag, which
 * styles and templates can bind. The class adds no behaviour of its own.
 */
using Avalonia;
using Avalonia.Controls;

namespace IxraRia.Presentation.Controls.Buttons
{
    public class LanneTecIconButton : Button
    {
        public static readonly StyledProperty<object?> IconProperty =
            AvaloniaProperty.Register<LanneTecIconButton, object?>(nameof(Icon));

        /// <summary>
        /// Width and height default to NaN, while the Primary and Secondary icon buttons default to
        /// 0.
        /// </summary>
        public static readonly StyledProperty<double> IconWidthProperty =
            AvaloniaProperty.Register<LanneTecIconButton, double>(nameof(IconWidth), double.NaN);

        public static readonly StyledProperty<double> IconHeightProperty =
            AvaloniaProperty.Register<LanneTecIconButton, double>(nameof(IconHeight), double.NaN);

        /// <summary>
        /// This class only stores IsError and never reads it.
        /// </summary>
        public static readonly StyledProperty<bool> IsErrorProperty =
            AvaloniaProperty.Register<LanneTecIconButton, bool>(nameof(IsError));

        public object? Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public double IconWidth
        {
            get => GetValue(IconWidthProperty);
            set => SetValue(IconWidthProperty, value);
        }

        public double IconHeight
        {
            get => GetValue(IconHeightProperty);
            set => SetValue(IconHeightProperty, value);
        }

        public bool IsError
        {
            get => GetValue(IsErrorProperty);
            set => SetValue(IsErrorProperty, value);
        }
    }
}
