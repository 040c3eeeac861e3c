using IxraRia.Configuration.Testing;
using IxraRia.Configuration.Utils;

namespace IxraRia.Configuration.Tests;

public class CommandLineOptionsTests
{
    [Fact]
    public void Options_are_matched_by_exact_property_name_and_converted_to_its_type()
    {
        var options = ConfigurationCommandLineUtils.ParseOptions<ApplicationTestingOptions>(
            ["/EnableTestingMode=true", "/SessionLifetime=00:30:00", "/defaultcountrycode=DE"]);

        Assert.True(options.EnableTestingMode);
        Assert.Equal(TimeSpan.FromMinutes(30), options.SessionLifetime);
        Assert.Null(options.DefaultCountryCode);
    }

    [Fact]
    public void A_value_of_the_wrong_type_is_a_bad_option()
    {
        var ex = Assert.Throws<ConfigurationOptionsException>(() =>
            ConfigurationCommandLineUtils.ParseOptions<ApplicationTestingOptions>(["/SessionLifetime=soon"]));

        Assert.Contains("SessionLifetime", ex.Message);
    }
}
