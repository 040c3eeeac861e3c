/*
 * Wraps a Country as an ICountryComboBoxItem, copying its IsoCode and Name at construction while
 * keeping the Country itself.
 */
using IxraRia.DataAccess.Api.Countries;

namespace IxraRia.Presentation.Controls.ComboBox.Countries;

internal class CountryComboBoxItem : ICountryComboBoxItem
{
    public CountryComboBoxItem(Country country)
    {
        IsoCode = country.IsoCode;
        CountryName = country.Name;
        Country = country;
    }
    
    public string IsoCode { get; }

    public string CountryName { get; }

    public Country Country { get; }
}
