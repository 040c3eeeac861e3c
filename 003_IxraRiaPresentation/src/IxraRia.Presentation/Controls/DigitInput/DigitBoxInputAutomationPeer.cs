/*
 * Exposes a DigitBoxInput to UI automation as a value provider; reads and writes go through its
 * Value, and it is read-only while the control is effectively disabled.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;

namespace IxraRia.Presentation.Controls.DigitInput;

public sealed class DigitBoxInputAutomationPeer : ControlAutomationPeer, IValueProvider
{
    public DigitBoxInputAutomationPeer(DigitBoxInput owner) : base(owner)
    {
    }

    public bool IsReadOnly => !Owner.IsEffectivelyEnabled;

    public string Value => Input.Value;

    /// <summary>
    /// Null becomes an empty string; the Value setter then trims trailing whitespace.
    /// </summary>
    public void SetValue(string value)
        => Input.Value = value ?? string.Empty;

    /// <summary>
    /// The cast holds because the constructor only accepts a DigitBoxInput owner.
    /// </summary>
    private DigitBoxInput Input => (DigitBoxInput)Owner;
}
