using System.Windows.Input;
using Avalonia;
using IxraRia.Presentation.ViewModels.MultiFileUpload;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

/// <summary>
/// A folder picker that invokes a command with the chosen folder's selection whenever one is picked, instead of
/// binding a selection property - the behavior for menu-style use of the picker, where choosing a folder means "do
/// something now" rather than "remember this choice".
/// </summary>
public class FolderActionPicker : FolderPickerBase
{
    /// <summary>
    /// Identifies the <see cref="FolderSelectedCommand"/> styled property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> FolderSelectedCommandProperty =
        AvaloniaProperty.Register<FolderActionPicker, ICommand?>(nameof(FolderSelectedCommand));

    /// <summary>
    /// Gets or sets the command invoked with the chosen folder's <see cref="UploadFolderViewModel"/> selection when a
    /// folder is picked.
    /// </summary>
    public ICommand? FolderSelectedCommand
    {
        get => GetValue(FolderSelectedCommandProperty);
        set => SetValue(FolderSelectedCommandProperty, value);
    }

    /// <inheritdoc />
    protected override void OnFolderPicked(FolderNodeViewModel node)
    {
        // Built once so that CanExecute and Execute receive the same selection object.
        var selection = node.ToSelection();
        // If no command is bound, or the command refuses this selection, the pick is dropped
        // without error. The picker stores nothing either way.
        if (FolderSelectedCommand?.CanExecute(selection) == true)
        {
            FolderSelectedCommand.Execute(selection);
        }
    }
}
