/*
 * Hosts a folder tree from its template and turns routed events that bubble up from that template
 * into folder actions. A click on a button carrying the FolderSelectButton class, whose
 * DataContext is a non-draft FolderNodeViewModel, raises FolderPicked with that folder. When the
 * inline edit box loses focus during an edit, the folder's commit command runs. Folders, the two
 * commands and the loading and error flags are styled properties that the template binds to.
 */
using System;
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Metadata;
using System.Windows.Input;
using IxraRia.Presentation.ViewModels.MultiFileUpload;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

[TemplatePart(FolderTreeDropDown.ElementTree, typeof(Control))]
public class FolderTreeDropDown : TemplatedControl
{
    public static readonly StyledProperty<IEnumerable?> FoldersProperty =
        AvaloniaProperty.Register<FolderTreeDropDown, IEnumerable?>(nameof(Folders));

    public static readonly StyledProperty<ICommand?> NewFolderCommandProperty =
        AvaloniaProperty.Register<FolderTreeDropDown, ICommand?>(nameof(NewFolderCommand));

    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<FolderTreeDropDown, bool>(nameof(IsLoading));

    public static readonly StyledProperty<bool> HasLoadErrorProperty =
        AvaloniaProperty.Register<FolderTreeDropDown, bool>(nameof(HasLoadError));

    public static readonly StyledProperty<ICommand?> RefreshCommandProperty =
        AvaloniaProperty.Register<FolderTreeDropDown, ICommand?>(nameof(RefreshCommand));

    public event EventHandler<FolderNodeViewModel>? FolderPicked;

    /// <summary>
    /// Public so the template can tag row buttons with this class; buttons without it are ignored
    /// by OnRowButtonClick.
    /// </summary>
    public const string FolderSelectButtonClass = "FolderSelectButton";
    private const string ElementTree = "PART_Tree";
    private const string ElementEditBox = "PART_EditBox";

    public IEnumerable? Folders
    {
        get => GetValue(FoldersProperty);
        set => SetValue(FoldersProperty, value);
    }

    public ICommand? NewFolderCommand
    {
        get => GetValue(NewFolderCommandProperty);
        set => SetValue(NewFolderCommandProperty, value);
    }

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public bool HasLoadError
    {
        get => GetValue(HasLoadErrorProperty);
        set => SetValue(HasLoadErrorProperty, value);
    }

    public ICommand? RefreshCommand
    {
        get => GetValue(RefreshCommandProperty);
        set => SetValue(RefreshCommandProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Removing before adding keeps a single registration when the template is applied more
        // than once, so one click never raises FolderPicked twice. The handlers sit on the control
        // itself and catch events bubbling from any descendant.
        RemoveHandler(Button.ClickEvent, OnRowButtonClick);
        RemoveHandler(InputElement.LostFocusEvent, OnEditBoxLostFocus);
        AddHandler(Button.ClickEvent, OnRowButtonClick);
        AddHandler(InputElement.LostFocusEvent, OnEditBoxLostFocus);
    }

    private void OnRowButtonClick(object? sender, RoutedEventArgs e)
    {
        // Every condition must hold, so clicks on other buttons, on rows bound to something else,
        // or on draft folders do nothing.
        if (e.Source is not Button button
            || button.DataContext is not FolderNodeViewModel folder
            || !button.Classes.Contains(FolderSelectButtonClass)
            || folder.IsDraft)
            return;

        FolderPicked?.Invoke(this, folder);
    }

    private void OnEditBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        // Only the edit box named PART_EditBox counts, and only while its folder is still editing,
        // so a focus loss after the edit has ended commits nothing.
        if (e.Source is not TextBox box || box.Name != ElementEditBox
            || box.DataContext is not FolderNodeViewModel folder
            || !folder.IsEditing
            || folder.CommitEditCommand is not ICommand commitCommand
            || !commitCommand.CanExecute(null))
            return;

        // The command runs with a null parameter, which matches the CanExecute check above it.
        commitCommand.Execute(null);
    }
}
