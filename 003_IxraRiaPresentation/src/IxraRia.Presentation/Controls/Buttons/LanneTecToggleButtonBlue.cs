/*
 * A ToggleButton that carries one geometry for the checked state, one for the unchecked state, and
 * an icon size. The class only stores these values and never chooses between the two icons itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace IxraRia.Presentation.Controls.Buttons
{
    public class LanneTecToggleButtonBlue : ToggleButton
    {
        /// <summary>
        /// The checked and unchecked icons have no default value, so each stays null until
        /// assigned.
        /// </summary>
        public static readonly StyledProperty<StreamGeometry> CheckedIconProperty =
            AvaloniaProperty.Register<LanneTecToggleButtonBlue, StreamGeometry>(nameof(CheckedIcon));

        public static readonly StyledProperty<StreamGeometry> UncheckedIconProperty =
            AvaloniaProperty.Register<LanneTecToggleButtonBlue, StreamGeometry>(nameof(UncheckedIcon));

        /// <summary>
        /// Icon width and height default to 16, unlike the NaN or 0 defaults on the other icon
        /// buttons.
        /// </summary>
        public static readonly StyledProperty<double> IconWidthProperty =
            AvaloniaProperty.Register<LanneTecToggleButtonBlue, double>(nameof(IconWidth), 16);

        public static readonly StyledProperty<double> IconHeightProperty =
            AvaloniaProperty.Register<LanneTecToggleButtonBlue, double>(nameof(IconHeight), 16);

        public StreamGeometry CheckedIcon
        {
            get => GetValue(CheckedIconProperty);
            set => SetValue(CheckedIconProperty, value);
        }

        public StreamGeometry UncheckedIcon
        {
            get => GetValue(UncheckedIconProperty);
            set => SetValue(UncheckedIconProperty, value);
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
