/*
 * Presents the country combo box to UI automation as a value provider whose value is the selected
 * ISO code, or empty when none is set. It is read-only while the control is effectively disabled.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;

namespace IxraRia.Presentation.Controls.ComboBox.Countries;

public sealed class LanneTecCountryComboBoxAutomationPeer : ControlAutomationPeer, IValueProvider
{
    public LanneTecCountryComboBoxAutomationPeer(LanneTecCountryComboBox owner) : base(owner)
    {
    }

    public bool IsReadOnly => !Owner.IsEffectivelyEnabled;

    public string Value => ComboBox.SelectedCountryCode ?? string.Empty;

    private LanneTecCountryComboBox ComboBox => (LanneTecCountryComboBox)Owner;

    /// <summary>
    /// Uses SetCurrentValue so that a two-way binding on the code stays in place.
    /// </summary>
    public void SetValue(string value) =>
        ComboBox.SetCurrentValue(LanneTecCountryComboBox.SelectedCountryCodeProperty, value);
}
