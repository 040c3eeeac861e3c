/*
 * Stores a fixed display text and key as an immutable ICountryComboBoxItem entry.
 */
namespace IxraRia.Presentation.Controls.ComboBox.Countries;

internal class CountryComboBoxGroup : ICountryComboBoxItem
{
    public CountryComboBoxGroup(string text, string key)
    {
        Text = text; Key = key;
    }

    public string Text { get; }

    public string Key { get; }
    
}
