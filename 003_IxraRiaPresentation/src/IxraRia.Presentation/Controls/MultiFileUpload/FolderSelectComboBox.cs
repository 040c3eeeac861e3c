using Avalonia;
using IxraRia.Presentation.ViewModels.MultiFileUpload;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

/// <summary>
/// A folder picker that keeps the picked folder as its two-way bindable selection and opens the shared
/// lazily-loaded tree in a drop-down (<see cref="FolderPickerBase"/>).
/// </summary>
public class FolderSelectComboBox : FolderPickerBase
{
    /// <summary>
    /// Identifies the <see cref="SelectedFolder"/> styled property.
    /// </summary>
    public static readonly StyledProperty<UploadFolderViewModel?> SelectedFolderProperty =
        AvaloniaProperty.Register<FolderSelectComboBox, UploadFolderViewModel?>(
            nameof(SelectedFolder),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Gets or sets the currently selected folder.
    /// </summary>
    public UploadFolderViewModel? SelectedFolder
    {
        // Registered two-way by default, so a pick writes back to the bound source even when the
        // binding names no mode. Picks go through SetCurrentValue, which keeps that binding in
        // place.
        get => GetValue(SelectedFolderProperty);
        set => SetValue(SelectedFolderProperty, value);
    }

    /// <inheritdoc />
    protected override void OnFolderPicked(FolderNodeViewModel node) =>
        SetCurrentValue(SelectedFolderProperty, node.ToSelection());
}
