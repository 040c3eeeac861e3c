/*
 * Avalonia user control with no logic beyond loading its XAML layout.
 */
using Avalonia.Controls;

namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class UploadsHistoryEmptyState : UserControl
{
    public UploadsHistoryEmptyState()
    {
        // Without this call, the markup-defined children are never created.
        InitializeComponent();
    }
}
