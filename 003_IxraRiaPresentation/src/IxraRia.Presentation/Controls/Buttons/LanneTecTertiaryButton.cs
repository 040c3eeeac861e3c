namespace IxraRia.Presentation.Controls.Buttons;

/// <summary>
/// Not backed by UnitTest as a XAML only control
/// </summary>
public class LanneTecTertiaryButton : BaseButton { }
