namespace IxraRia.Presentation.Controls.ComboBox.Countries;

/// <summary>
/// An entry of the country drop-down: a group header (<see cref="CountryComboBoxGroup"/>) or a country
/// (<see cref="CountryComboBoxItem"/>).
/// </summary>
public interface ICountryComboBoxItem
{
}
