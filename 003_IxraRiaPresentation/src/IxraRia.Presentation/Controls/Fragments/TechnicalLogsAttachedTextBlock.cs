using Avalonia.Controls;

namespace IxraRia.Presentation.Controls.Fragments;

/// <summary>
/// The notice in a dialog's footer that the app's technical logs go with the report.
/// </summary>
public class TechnicalLogsAttachedTextBlock : TextBlock
{
    public TechnicalLogsAttachedTextBlock()
    {
        Text = Assets.Lang.Resources.ReportProblemTechnicalLogsAttachedText;
    }

    // styled as the dialog's other text blocks
    protected override Type StyleKeyOverride => typeof(TextBlock);
}
