namespace IxraRia.Presentation.ViewModels.MultiFileUpload;

/// <summary>
/// One-at-a-time rename/create session for the upload folder picker (logical tree), not the disk explorer.
/// Replaces previous tracking so beginning a new edit cancels the prior synchronously.
/// </summary>
public sealed class FolderEditSession
{
    private FolderNodeViewModel? _active;

    public void BeginEdit(FolderNodeViewModel node)
    {
        // The new node is stored before the previous one is cancelled, so if that cancel path
        // calls EndEdit(previous), it does not clear the new node.
        FolderNodeViewModel? previous = _active;
        _active = node;

        // Beginning an edit again on the node already being edited does not cancel it.
        if (previous is not null && !ReferenceEquals(previous, node))
        {
            previous.CancelEditFromSession();
        }
    }

    public void EndEdit(FolderNodeViewModel node)
    {
        // Calls for a node that is no longer active are ignored, so a late EndEdit cannot end a
        // newer edit.
        if (ReferenceEquals(_active, node))
        {
            _active = null;
        }
    }
}
