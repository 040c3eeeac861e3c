/*
 * Upload row view whose constructor builds its content from the paired markup file.
 */
namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class UploadInProgressRow : UploadRowControl
{
    public UploadInProgressRow()
    {
        InitializeComponent(true);
    }
}
