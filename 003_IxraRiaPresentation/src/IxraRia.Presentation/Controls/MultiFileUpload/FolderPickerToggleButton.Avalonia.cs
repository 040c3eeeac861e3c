/*
 * A ToggleButton subclass with no members, giving styles a separate type to target.
 */
using Avalonia.Controls.Primitives;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

public class FolderPickerToggleButton : ToggleButton
{
}
