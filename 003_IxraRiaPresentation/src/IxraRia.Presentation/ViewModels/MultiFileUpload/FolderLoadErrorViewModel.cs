/*
 * Folder tree item whose IsExpandable is always false, so it never expands.
 */
namespace IxraRia.Presentation.ViewModels.MultiFileUpload;

public sealed class FolderLoadErrorViewModel : FolderTreeItemViewModel
{
    public override bool IsExpandable => false;
}
