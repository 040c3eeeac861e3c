using IxraRia.Configuration.Instance;

namespace IxraRia.Configuration.Tests;

public class InstanceOptionsTests
{
    [Fact]
    public void Multi_instance_options_are_parsed_normalised_and_written_back()
    {
        var profile = Path.Combine(Path.GetTempPath(), "ixraria-tests", Guid.NewGuid().ToString("N"), "profile");
        var instanceId = Guid.NewGuid();
        try
        {
            var options = ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(
            [
                "-enablemultiinstance",
                $"/ApplicationInstanceId={instanceId}",
                $"/Profile:\"{profile}\"",
                "/BaseApplicationUrl:http://127.0.0.1:5080",
                "/SkipPrintMonitorLaunch:yes",
            ]);

            Assert.True(options.EnableMultiInstance);
            Assert.Equal(instanceId, options.InstanceId);
            Assert.True(Directory.Exists(options.ProfilePath));
            Assert.Equal("http://127.0.0.1:5080/", options.BaseApplicationUrl);
            Assert.True(options.SkipPrintMonitorLaunch);

            var reparsed = ApplicationInstanceCommandLine.ParseOptions(
                ApplicationInstanceCommandLine.BuildArguments(options).Split(' '));
            Assert.Equal(options, reparsed);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(profile)!, recursive: true);
        }
    }

    [Fact]
    public void Multi_instance_without_an_instance_id_is_a_bad_option()
    {
        var ex = Assert.Throws<ApplicationInstanceOptionsException>(() =>
            ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(["/EnableMultiInstance:true", "/Profile:/tmp/p"]));

        Assert.Contains("ApplicationInstanceId", ex.Message);
    }

    [Fact]
    public void A_relative_base_url_is_a_bad_option()
    {
        Assert.Throws<ApplicationInstanceOptionsException>(() =>
            ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(["/BaseAuthUrl:auth.local"]));
    }
}
