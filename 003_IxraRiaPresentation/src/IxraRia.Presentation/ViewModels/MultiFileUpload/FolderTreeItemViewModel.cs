namespace IxraRia.Presentation.ViewModels.MultiFileUpload;

/// <summary>A row in the picker's folder tree — either a real folder node or a loading placeholder.</summary>
public abstract class FolderTreeItemViewModel : ViewModelBase
{
    /// <summary>Whether this node's children are currently expanded in the tree.</summary>
    public virtual bool IsExpanded { get; set; }

    /// <summary>False for rows that have no children to expand into, e.g. the loading placeholder.</summary>
    public virtual bool IsExpandable => true;

    /// <summary>Automation id for this row's expander toggle; empty for rows that don't have one.</summary>
    public virtual string ExpanderAutomationId => string.Empty;
}
