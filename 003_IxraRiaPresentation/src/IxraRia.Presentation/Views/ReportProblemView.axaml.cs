using Avalonia.Controls;

namespace IxraRia.Presentation.Views;

/// <summary>
/// "Report an issue" dialog: a title, a subtitle and an optional multiline description,
/// each with an automation identifier. Pure view — no code-behind logic.
/// </summary>
public partial class ReportProblemView : UserControl
{
    public ReportProblemView()
    {
        // Builds the controls declared in the AXAML file; must run before any are used.
        InitializeComponent();
    }
}
