/*
 * Base Avalonia user control for upload rows that exposes a styled IsHistoryDisabled flag, which
 * styles, bindings or code can set.
 */
using Avalonia;
using Avalonia.Controls;

namespace IxraRia.Presentation.Views.UploadsHistory
{
    public abstract class UploadRowControl : UserControl
    {
        public static readonly StyledProperty<bool> IsHistoryDisabledProperty =
            AvaloniaProperty.Register<UploadRowControl, bool>(nameof(IsHistoryDisabled));

        public bool IsHistoryDisabled
        {
            get => GetValue(IsHistoryDisabledProperty);
            set => SetValue(IsHistoryDisabledProperty, value);
        }
    }
}
