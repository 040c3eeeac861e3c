/*
 * A Button that stores an icon and its width and height as styled properties. It has no logic of
 * its own and mirrors the Primary icon button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace IxraRia.Presentation.Controls.Buttons
{
    public class LanneTecIconButtonSecondary : Button
    {
        /// <summary>
        /// Icon is typed as object and has no default, so it stays null until it is set.
        /// </summary>
        public static readonly StyledProperty<object?> IconProperty =
            AvaloniaProperty.Register<LanneTecIconButtonSecondary, object?>(nameof(Icon));

        /// <summary>
        /// Width and height start at 0, so each must be set for a bound element to take up space.
        /// </summary>
        public static readonly StyledProperty<double> IconWidthProperty =
            AvaloniaProperty.Register<LanneTecIconButtonSecondary, double>(nameof(IconWidth), 0);

        public static readonly StyledProperty<double> IconHeightProperty =
            AvaloniaProperty.Register<LanneTecIconButtonSecondary, double>(nameof(IconHeight), 0);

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
    }
}
