using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using IxraRia.Presentation.ViewModels.MultiFileUpload;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

/// <summary>
/// Base for the folder-tree pickers: hosts the shared drop-down (`PART_DropDown`) with a lazy per-folder tree, an
/// optional `New folder…` command, a `Watermark` shown when no folder is selected, and the loading / load-error
/// state. Closes the drop-down after the user picks a folder; the picked folder is reported through
/// <see cref="OnFolderPicked"/>, which the derived picker implements to do what its gesture means (set a selection,
/// or run a command).
/// </summary>
[TemplatePart(ElementDropDown, typeof(FolderTreeDropDown), IsRequired = true)]
public abstract partial class FolderPickerBase : TemplatedControl
{
    private const string ElementToggleButton = "PART_OpenCloseDropDownButton";
    private const string ElementDropDown = "PART_DropDown";
    private ToggleButton? _toggleButton;
    private FolderTreeDropDown? _dropDown;

    /// <summary>
    /// Identifies the <see cref="Folders"/> styled property.
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> FoldersProperty =
        AvaloniaProperty.Register<FolderPickerBase, IEnumerable?>(nameof(Folders));

    /// <summary>
    /// Identifies the <see cref="Watermark"/> styled property.
    /// </summary>
    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<FolderPickerBase, string?>(nameof(Watermark));

    /// <summary>
    /// Identifies the <see cref="NewFolderCommand"/> styled property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> NewFolderCommandProperty =
        AvaloniaProperty.Register<FolderPickerBase, ICommand?>(nameof(NewFolderCommand));

    /// <summary>
    /// Identifies the <see cref="IsLoading"/> styled property.
    /// </summary>
    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<FolderPickerBase, bool>(nameof(IsLoading));

    /// <summary>
    /// Identifies the <see cref="HasLoadError"/> styled property.
    /// </summary>
    public static readonly StyledProperty<bool> HasLoadErrorProperty =
        AvaloniaProperty.Register<FolderPickerBase, bool>(nameof(HasLoadError));

    /// <summary>
    /// Identifies the <see cref="RefreshCommand"/> styled property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> RefreshCommandProperty =
        AvaloniaProperty.Register<FolderPickerBase, ICommand?>(nameof(RefreshCommand));

    /// <summary>
    /// Identifies the <see cref="IsDropDownOpen"/> styled property.
    /// </summary>
    public static readonly StyledProperty<bool> IsDropDownOpenProperty =
        AvaloniaProperty.Register<FolderPickerBase, bool>(nameof(IsDropDownOpen));

    /// <summary>
    /// Identifies the <see cref="DropDownWidth"/> styled property.
    /// </summary>
    public static readonly StyledProperty<double> DropDownWidthProperty =
        AvaloniaProperty.Register<FolderPickerBase, double>(nameof(DropDownWidth), 356);

    /// <summary>
    /// Identifies the <see cref="MaxDropDownHeight"/> styled property.
    /// </summary>
    public static readonly StyledProperty<double> MaxDropDownHeightProperty =
        AvaloniaProperty.Register<FolderPickerBase, double>(nameof(MaxDropDownHeight), 420);

    /// <summary>
    /// Gets or sets the folder source the tree lazy-loads from.
    /// </summary>
    public IEnumerable? Folders
    {
        get => GetValue(FoldersProperty);
        set => SetValue(FoldersProperty, value);
    }

    /// <summary>
    /// Gets or sets the text shown as the "no folder" placeholder while the selection is empty.
    /// </summary>
    public string? Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    /// <summary>
    /// Gets or sets the command that runs the new-subfolder flow, bound from the hosting <c>ViewModel</c>.
    /// </summary>
    public ICommand? NewFolderCommand
    {
        get => GetValue(NewFolderCommandProperty);
        set => SetValue(NewFolderCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the folder tree is still being fetched for the first time.
    /// </summary>
    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the folder tree failed to load.
    /// </summary>
    public bool HasLoadError
    {
        get => GetValue(HasLoadErrorProperty);
        set => SetValue(HasLoadErrorProperty, value);
    }

    /// <summary>
    /// Gets or sets the command that reloads the tree after a load error, bound from the hosting <c>ViewModel</c>.
    /// </summary>
    public ICommand? RefreshCommand
    {
        get => GetValue(RefreshCommandProperty);
        set => SetValue(RefreshCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the drop-down is currently open.
    /// </summary>
    public bool IsDropDownOpen
    {
        get => GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    /// <summary>
    /// Gets or sets the width of the floating drop-down panel; defaults to 356.
    /// </summary>
    public double DropDownWidth
    {
        get => GetValue(DropDownWidthProperty);
        set => SetValue(DropDownWidthProperty, value);
    }

    /// <summary>
    /// Gets or sets the maximum height of the floating drop-down panel; defaults to 420.
    /// </summary>
    public double MaxDropDownHeight
    {
        get => GetValue(MaxDropDownHeightProperty);
        set => SetValue(MaxDropDownHeightProperty, value);
    }

    /// <inheritdoc />
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        if (_toggleButton is not null)
        {
            _toggleButton.Click -= OnToggleButtonClick;
        }
        if (_dropDown is not null)
        {
            _dropDown.FolderPicked -= OnDropDownFolderPicked;
        }

        _toggleButton = e.NameScope.Get<ToggleButton>(ElementToggleButton);
        _toggleButton.Click += OnToggleButtonClick;

        _dropDown = e.NameScope.Get<FolderTreeDropDown>(ElementDropDown);
        _dropDown.FolderPicked += OnDropDownFolderPicked;
    }

    private void OnToggleButtonClick(object? sender, RoutedEventArgs e)
    {
        // only open the drop-down here while it is closed; a click on an open drop-down is left to the toggle
        // button's own binding so the two writes don't race each other
        if (IsDropDownOpen)
        {
            return;
        }

        SetCurrentValue(IsDropDownOpenProperty, true);
    }

    private void OnDropDownFolderPicked(object? sender, FolderNodeViewModel node)
    {
        OnFolderPicked(node);
        SetCurrentValue(IsDropDownOpenProperty, false);
    }

    /// <summary>
    /// Reports the folder the user picked, in the terms the derived picker's gesture means: select it, or run it as
    /// an action with its <see cref="UploadFolderViewModel"/> selection.
    /// </summary>
    /// <param name="node">The chosen folder.</param>
    protected abstract void OnFolderPicked(FolderNodeViewModel node);
}
