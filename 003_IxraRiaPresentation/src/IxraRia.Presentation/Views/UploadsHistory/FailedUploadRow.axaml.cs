/*
 * Avalonia code-behind whose constructor loads this row's markup.
 */
namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class FailedUploadRow : UploadRowControl
{
    public FailedUploadRow()
    {
        // Named controls from the markup exist only after this runs.
        InitializeComponent();
    }
}
