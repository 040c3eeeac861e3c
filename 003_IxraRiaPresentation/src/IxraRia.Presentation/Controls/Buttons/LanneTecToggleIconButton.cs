/*
 * A ToggleButton that stores checked and unchecked geometries plus an error flag. Unlike
 * LanneTecToggleButtonBlue, it has no icon size properties.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace IxraRia.Presentation.Controls.Buttons
{
    public class LanneTecToggleIconButton : ToggleButton
    {
        public static readonly StyledProperty<StreamGeometry> CheckedIconProperty =
            AvaloniaProperty.Register<LanneTecToggleIconButton, StreamGeometry>(nameof(CheckedIcon));

        public static readonly StyledProperty<StreamGeometry> UncheckedIconProperty =
            AvaloniaProperty.Register<LanneTecToggleIconButton, StreamGeometry>(nameof(UncheckedIcon));

        /// <summary>
        /// This class never reads IsError; it only holds it for styles and bindings.
        /// </summary>
        public static readonly StyledProperty<bool> IsErrorProperty =
            AvaloniaProperty.Register<LanneTecToggleIconButton, bool>(nameof(IsError));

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

        public bool IsError
        {
            get => GetValue(IsErrorProperty);
            set => SetValue(IsErrorProperty, value);
        }
    }
}
