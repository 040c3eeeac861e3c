/*
 * Nullable testing settings filled from /Name=value arguments; null means not given.
 */
namespace IxraRia.Configuration.Testing;

public class ApplicationTestingOptions
{
    public bool? EnableTestingMode { get; set; }
    public string? DefaultCountryCode { get; set; }
    public TimeSpan? SessionLifetime { get; set; }
}
