/*
 * Avalonia user control with no logic of its own; its constructor only loads the layout defined in
 * its markup.
 */
using Avalonia.Controls;

namespace IxraRia.Presentation.Views.UploadsHistory
{
    public partial class UploadsHistoryListHeader : UserControl
    {
        public UploadsHistoryListHeader()
        {
            this.InitializeComponent();
        }
    }
}
