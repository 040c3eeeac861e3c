/*
 * Record pairing a text fragment with a flag for highlighting it; Deconstruct lets callers write
 * var (text, highlighted) = part.
 */
namespace IxraRia.Presentation.Views.Dialogs;

public sealed record DialogMessagePart
{
    public DialogMessagePart(string Text, bool IsHighlighted)
    {
        this.Text = Text;
        this.IsHighlighted = IsHighlighted;
    }

    public string Text { get; init; }

    public bool IsHighlighted { get; init; }

    public void Deconstruct(out string Text, out bool IsHighlighted)
    {
        Text = this.Text;
        IsHighlighted = this.IsHighlighted;
    }
}
