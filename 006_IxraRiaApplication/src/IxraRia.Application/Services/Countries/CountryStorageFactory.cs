using Newtonsoft.Json;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Models;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services;

internal static class CountryStorageFactory
{
    private const string FileName = "country-state.json";

    public static ICountryStorage Create() =>
        new FileCountryStorage(Path.Combine(ApplicationContext.AppData.AppFolder, FileName));
}

/// <summary>
/// Keeps the country list and the chosen country in the application folder.
/// </summary>
internal sealed class FileCountryStorage(string filePath) : ICountryStorage
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public CountryStateData? Load()
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<CountryStateData>(File.ReadAllText(filePath));
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            _logger.Warn(ex, "The stored country state could not be read; it is ignored.", filePath);
            return null;
        }
    }

    public void Save(CountryStateData stateData)
    {
        File.WriteAllText(filePath, JsonConvert.SerializeObject(stateData));
    }
}
