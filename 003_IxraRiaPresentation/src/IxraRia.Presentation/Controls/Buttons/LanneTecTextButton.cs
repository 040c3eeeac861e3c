/*
 * An empty Button subclass that gives styles a separate type to target.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace IxraRia.Presentation.Controls.Buttons
{
    public class LanneTecTextButton : Button
    {
    }
}
