using Avalonia;
using Avalonia.Controls.Primitives;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Presentation.Controls.Icons;

/// <summary>
/// The icon of a folder by the access its account's client has to it (read, read/write, none).
/// </summary>
public class FolderAccessRightsIcon : TemplatedControl
{
    public static readonly StyledProperty<FolderClientAccess?> FolderClientAccessProperty =
        AvaloniaProperty.Register<FolderAccessRightsIcon, FolderClientAccess?>(nameof(FolderClientAccess));

    public FolderClientAccess? FolderClientAccess
    {
        get => GetValue(FolderClientAccessProperty);
        set => SetValue(FolderClientAccessProperty, value);
    }
}
