using System.Globalization;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

/// <summary>
/// Exposes the account picker to UI automation: its value is the selected account's name; setting a value selects
/// the account with that id.
/// </summary>
public sealed class SelectAccountComboBoxAutomationPeer : ControlAutomationPeer, IValueProvider
{
    public SelectAccountComboBoxAutomationPeer(SelectAccountComboBox owner) : base(owner)
    {
    }

    public bool IsReadOnly => !Owner.IsEffectivelyEnabled;

    public string Value => ComboBox.SelectedAccount?.Name ?? string.Empty;

    private SelectAccountComboBox ComboBox => (SelectAccountComboBox)Owner;

    public void SetValue(string value)
    {
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            ComboBox.SelectAccountById(id);
        }
    }
}
