using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Presentation-layer seam between the upload page and its inline tray overlays
/// (tray actions, file-drag/drop).
/// </summary>
public interface IUploadPreparationController
{
    /// <summary>
    /// Adds the dropped paths to the current tray.
    /// </summary>
    Task AddDroppedPathsAsync(IEnumerable<string> droppedPaths);
}
