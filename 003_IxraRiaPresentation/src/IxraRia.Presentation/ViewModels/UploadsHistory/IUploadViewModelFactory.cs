using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Presentation.ViewModels.UploadsHistory;

/// <summary>
/// Factory for creating <see cref="UploadViewModel"/> instances from upload job data.
/// </summary>
public interface IUploadViewModelFactory
{
    /// <summary>
    /// Creates a new view model for the given upload job on each call.
    /// </summary>
    UploadViewModel CreateUploadViewModel(IUploadJob uploadJob);
}
