using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.Primitives;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

/// <summary>
/// The files of the upload page, one row each: the file's icon and name (renamed in place), the folder it goes to
/// (a <see cref="FolderSelectComboBox"/> over the account's <see cref="Folders"/>), preview and remove.
/// </summary>
public class UploadFileListView : TemplatedControl
{
    public static readonly StyledProperty<IEnumerable?> FilesProperty =
        AvaloniaProperty.Register<UploadFileListView, IEnumerable?>(nameof(Files));

    public static readonly StyledProperty<bool> CanChooseFolderProperty =
        AvaloniaProperty.Register<UploadFileListView, bool>(nameof(CanChooseFolder));

    public static readonly StyledProperty<IEnumerable?> FoldersProperty =
        AvaloniaProperty.Register<UploadFileListView, IEnumerable?>(nameof(Folders));

    public static readonly StyledProperty<bool> IsFoldersLoadingProperty =
        AvaloniaProperty.Register<UploadFileListView, bool>(nameof(IsFoldersLoading));

    public static readonly StyledProperty<bool> HasFoldersLoadErrorProperty =
        AvaloniaProperty.Register<UploadFileListView, bool>(nameof(HasFoldersLoadError));

    public static readonly StyledProperty<ICommand?> NewFolderCommandProperty =
        AvaloniaProperty.Register<UploadFileListView, ICommand?>(nameof(NewFolderCommand));

    public static readonly StyledProperty<ICommand?> RefreshFoldersCommandProperty =
        AvaloniaProperty.Register<UploadFileListView, ICommand?>(nameof(RefreshFoldersCommand));

    public static readonly StyledProperty<string?> FolderWatermarkProperty =
        AvaloniaProperty.Register<UploadFileListView, string?>(nameof(FolderWatermark));

    public static readonly StyledProperty<ICommand?> RemoveFileCommandProperty =
        AvaloniaProperty.Register<UploadFileListView, ICommand?>(nameof(RemoveFileCommand));

    public static readonly StyledProperty<ICommand?> PreviewFileCommandProperty =
        AvaloniaProperty.Register<UploadFileListView, ICommand?>(nameof(PreviewFileCommand));

    public IEnumerable? Files
    {
        get => GetValue(FilesProperty);
        set => SetValue(FilesProperty, value);
    }

    public bool CanChooseFolder
    {
        get => GetValue(CanChooseFolderProperty);
        set => SetValue(CanChooseFolderProperty, value);
    }

    public IEnumerable? Folders
    {
        get => GetValue(FoldersProperty);
        set => SetValue(FoldersProperty, value);
    }

    public bool IsFoldersLoading
    {
        get => GetValue(IsFoldersLoadingProperty);
        set => SetValue(IsFoldersLoadingProperty, value);
    }

    public bool HasFoldersLoadError
    {
        get => GetValue(HasFoldersLoadErrorProperty);
        set => SetValue(HasFoldersLoadErrorProperty, value);
    }

    public ICommand? NewFolderCommand
    {
        get => GetValue(NewFolderCommandProperty);
        set => SetValue(NewFolderCommandProperty, value);
    }

    public ICommand? RefreshFoldersCommand
    {
        get => GetValue(RefreshFoldersCommandProperty);
        set => SetValue(RefreshFoldersCommandProperty, value);
    }

    public string? FolderWatermark
    {
        get => GetValue(FolderWatermarkProperty);
        set => SetValue(FolderWatermarkProperty, value);
    }

    /// <summary>Removes a file; runs with the file's view model.</summary>
    public ICommand? RemoveFileCommand
    {
        get => GetValue(RemoveFileCommandProperty);
        set => SetValue(RemoveFileCommandProperty, value);
    }

    /// <summary>Opens a file's preview; runs with the file's view model.</summary>
    public ICommand? PreviewFileCommand
    {
        get => GetValue(PreviewFileCommandProperty);
        set => SetValue(PreviewFileCommandProperty, value);
    }
}
