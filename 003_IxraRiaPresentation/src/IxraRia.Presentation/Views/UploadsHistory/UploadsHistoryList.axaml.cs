/*
 * Builds an Avalonia user control by loading its paired XAML markup when the control is
 * constructed.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class UploadsHistoryList : UserControl
{
    public UploadsHistoryList()
    {
        // Markup loads first so its child controls exist before anything uses them.
        InitializeComponent();
    }

    [ExcludeFromCodeCoverage]
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
