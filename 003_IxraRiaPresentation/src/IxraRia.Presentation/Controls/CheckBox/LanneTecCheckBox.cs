using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace IxraRia.Presentation.Controls.CheckBox;

/// <summary>
/// Not backed by UnitTest as a XAML only control
/// </summary>
public class LanneTecCheckBox : Avalonia.Controls.CheckBox { }
