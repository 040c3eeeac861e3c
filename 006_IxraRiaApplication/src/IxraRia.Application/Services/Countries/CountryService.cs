using IxraRia.Application.Interfaces;
using IxraRia.Application.Models;
using IxraRia.Common.Logging;
using IxraRia.Configuration.Testing;
using IxraRia.DataAccess.Api.Countries;

namespace IxraRia.Application.Services;

/// <summary>
/// The countries the service runs in and the one the user signs in to (the region): loaded from the backend,
/// kept between starts, the first choice taken from the testing options or the country the backend locates the
/// user in.
/// </summary>
internal sealed class CountryService : ICountryService
{
    private readonly IDataAccessWrapper _dataAccessWrapper;
    private readonly ICountryStorage _countryStorage;
    private readonly ApplicationTestingOptions _testingOptions;
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _stateLock = new();

    private Country[] _countries = [];
    private string? _currentCountryCode;
    private string? _clusterHost;

    public CountryService(IDataAccessWrapper dataAccessWrapper, ICountryStorage countryStorage,
        ApplicationTestingOptions testingOptions)
    {
        _dataAccessWrapper = dataAccessWrapper;
        _countryStorage = countryStorage;
        _testingOptions = testingOptions;
    }

    public Country[] Countries => _countries;

    public string? CurrentCountryCode => _currentCountryCode;

    /// <summary>
    /// The host of the cluster that serves <see cref="CurrentCountryCode"/>, as the backend last named it.
    /// </summary>
    internal string? ClusterHost => _clusterHost;

    public void SetCurrentCountryCode(string? countryCode)
    {
        lock (_stateLock)
        {
            if (string.Equals(_currentCountryCode, countryCode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _currentCountryCode = countryCode;
            Save();
        }

        _logger.Info("Country chosen", countryCode);
        _ = InvalidateClusterHostAsync().ContinueWith(
            task => _logger.Error(task.Exception!, "Failed to resolve the cluster of the chosen country.", countryCode),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public async Task LoadAsync()
    {
        var stored = _countryStorage.Load();
        var countryClient = _dataAccessWrapper.GetCountryClient();

        Country[] countries;
        try
        {
            countries = await countryClient.GetCountries().ConfigureAwait(false) ?? [];
        }
        catch (Exception ex) when (stored?.Countries is { Length: > 0 })
        {
            _logger.Warn(ex, "The countries could not be loaded; the stored list is used.");
            countries = stored.Countries;
        }

        var currentCountryCode = stored?.CurrentCountryCode ?? _testingOptions.DefaultCountryCode;
        if (string.IsNullOrEmpty(currentCountryCode))
        {
            currentCountryCode = await countryClient.GetCurrentCountryCode().ConfigureAwait(false);
        }

        if (!countries.Any(x => string.Equals(x.IsoCode, currentCountryCode, StringComparison.OrdinalIgnoreCase)))
        {
            _logger.Warn("The country is not among the served ones; the first served country is taken.", currentCountryCode);
            currentCountryCode = countries.FirstOrDefault()?.IsoCode;
        }

        lock (_stateLock)
        {
            _countries = countries;
            _currentCountryCode = currentCountryCode;
            Save();
        }

        _logger.Info("Countries loaded", countries.Length, currentCountryCode);
        await InvalidateClusterHostAsync().ConfigureAwait(false);
    }

    public async Task InvalidateClusterHostAsync()
    {
        var countryCode = _currentCountryCode;
        if (string.IsNullOrEmpty(countryCode))
        {
            _clusterHost = null;
            return;
        }

        var clusterHost = await _dataAccessWrapper.GetCountryClient().GetClusterHost(countryCode).ConfigureAwait(false);
        if (string.Equals(countryCode, _currentCountryCode, StringComparison.OrdinalIgnoreCase))
        {
            _clusterHost = clusterHost;
        }

        _logger.Info("Cluster of the country resolved", countryCode, clusterHost);
    }

    private void Save()
    {
        try
        {
            _countryStorage.Save(new CountryStateData
            {
                Countries = _countries,
                CurrentCountryCode = _currentCountryCode,
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to store the country state.");
        }
    }
}
