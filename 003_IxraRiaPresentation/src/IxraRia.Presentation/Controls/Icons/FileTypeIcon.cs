using Avalonia;
using Avalonia.Controls.Primitives;

namespace IxraRia.Presentation.Controls.Icons;

/// <summary>
/// The icon of a file by its extension (pdf, xls, doc, ...): <see cref="IconType"/> follows
/// <see cref="FileExtension"/>; <see cref="IsError"/> draws it as failed.
/// </summary>
public class FileTypeIcon : TemplatedControl
{
    public static readonly StyledProperty<string?> FileExtensionProperty =
        AvaloniaProperty.Register<FileTypeIcon, string?>(nameof(FileExtension));

    public static readonly StyledProperty<bool> IsErrorProperty =
        AvaloniaProperty.Register<FileTypeIcon, bool>(nameof(IsError));

    public static readonly DirectProperty<FileTypeIcon, FileIconType> IconTypeProperty =
        AvaloniaProperty.RegisterDirect<FileTypeIcon, FileIconType>(nameof(IconType), o => o.IconType);

    public static readonly DirectProperty<FileTypeIcon, string> LabelProperty =
        AvaloniaProperty.RegisterDirect<FileTypeIcon, string>(nameof(Label), o => o.Label);

    private FileIconType _iconType;
    private string _label = string.Empty;

    public string? FileExtension
    {
        get => GetValue(FileExtensionProperty);
        set => SetValue(FileExtensionProperty, value);
    }

    public bool IsError
    {
        get => GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public FileIconType IconType
    {
        get => _iconType;
        private set => SetAndRaise(IconTypeProperty, ref _iconType, value);
    }

    /// <summary>
    /// The extension as drawn on the icon (upper case, without the dot).
    /// </summary>
    public string Label
    {
        get => _label;
        private set => SetAndRaise(LabelProperty, ref _label, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == FileExtensionProperty)
        {
            var extension = (change.GetNewValue<string?>() ?? string.Empty).TrimStart('.').ToLowerInvariant();
            Label = extension.ToUpperInvariant();
            IconType = extension switch
            {
                "pdf" => FileIconType.FilePdf,
                "xls" => FileIconType.FileXls,
                "xlsx" => FileIconType.FileXlsx,
                "png" => FileIconType.FilePng,
                "jpg" => FileIconType.FileJpg,
                "jpeg" => FileIconType.FileJpeg,
                "doc" => FileIconType.FileDoc,
                "docx" => FileIconType.FileDocx,
                "ppt" => FileIconType.FilePpt,
                _ => FileIconType.Unknown
            };
        }
    }
}
