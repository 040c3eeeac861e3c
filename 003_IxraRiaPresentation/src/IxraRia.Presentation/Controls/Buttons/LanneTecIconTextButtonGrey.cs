/*
 * Adds nothing, so styles can select it apart from its base.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IxraRia.Presentation.Controls.Buttons;

public class LanneTecIconTextButtonGrey : LanneTecIconTextButtonBlue
{
}
