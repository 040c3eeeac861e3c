/*
 * Persists CountryStateData; Load returns a nullable result, so callers must handle a missing
 * state.
 */
using IxraRia.Application.Models;

namespace IxraRia.Application.Interfaces;

public interface ICountryStorage
{
    CountryStateData? Load();

    void Save(CountryStateData stateData);
}
