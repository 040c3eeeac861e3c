/*
 * Turns dropped paths into uploads. It expands them to files on a thread-pool thread, returns on
 * the caller's context, and navigates to uploads with one LocalDocument per file.
 */
using IxraRia.Presentation.Interfaces;
using IxraRia.Common.IO;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;

namespace IxraRia.Presentation.Services
{
    public class UploadPreparationController : IUploadPreparationController
    {
        private readonly INavigationService _navigationService;

        public UploadPreparationController(INavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public async Task AddDroppedPathsAsync(IEnumerable<string> droppedPaths)
        {
            var filePaths = await Task.Run(() => FileUtils.ExpandToFiles(droppedPaths)).ConfigureAwait(true);

            // When expansion yields no files, nothing happens and no navigation occurs.
            if (filePaths.Count == 0)
            {
                return;
            }

            var uploadSources = filePaths
                .Select(path => new LocalDocument(path));

            _navigationService.GoToUploads(uploadSources.ToArray<IUploadSource>());
        }
    }
}
