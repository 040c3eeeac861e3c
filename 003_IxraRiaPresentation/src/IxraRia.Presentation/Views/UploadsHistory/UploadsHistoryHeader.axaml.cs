/*
 * Avalonia user control whose constructor loads the visual content defined in its markup.
 */
using Avalonia.Interactivity;
using Avalonia.Controls;

namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class UploadsHistoryHeader : UserControl
{
    public UploadsHistoryHeader()
    {
        InitializeComponent();
    }
}
