/*
 * Holds the country list and the selected country code, loads them asynchronously, and can
 * invalidate the cluster host.
 */
using IxraRia.DataAccess.Api.Countries;

namespace IxraRia.Application.Interfaces;

public interface ICountryService
{
    Country[] Countries { get; }

    string? CurrentCountryCode { get; }

    void SetCurrentCountryCode(string? countryCode);

    /// <exception cref="IxraRia.Core.Domain.Exceptions.DetailedHttpException"/>
    Task LoadAsync();

    Task InvalidateClusterHostAsync();
}
