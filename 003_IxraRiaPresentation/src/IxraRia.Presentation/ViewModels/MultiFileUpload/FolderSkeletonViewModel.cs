namespace IxraRia.Presentation.ViewModels.MultiFileUpload;

/// <summary>A loading-placeholder row shown in place of a node's children while they load.</summary>
public sealed class FolderSkeletonViewModel : FolderTreeItemViewModel
{
    /// <inheritdoc />
    public override bool IsExpandable => false;
}
