using System.IO.Compression;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Feedback;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Application.Services.Update;
using IxraRia.Common.DependencyInjection;
using IxraRia.Domain.ApiArgs;
using static IxraRia.Application.Tests.ApplicationFixture;

namespace IxraRia.Application.Tests;

[Collection(ApplicationCollection.Name)]
public class ServicesTests(ApplicationFixture fixture) : IAsyncLifetime
{
    public Task InitializeAsync() => SignOutAsync();

    public Task DisposeAsync() => SignOutAsync();

    [Fact]
    public async Task Every_registered_service_resolves_in_a_signed_in_session()
    {
        Assert.True(await Get<ILoginService>().LogIn(new LoginArgs(Email, Password, 3600, null!)));

        var scope = ServiceContainer.Scope.ServiceProvider;
        foreach (var serviceType in new ApplicationDependencyConfig().Dependencies.Select(d => d.ServiceType).Distinct())
        {
            Assert.NotNull(scope.GetRequiredService(serviceType));
        }
    }

    [Fact]
    public async Task The_update_finds_the_newer_release_and_downloads_its_installer()
    {
        var update = Get<IUpdateService>();

        var found = await update.CheckForNewVersion();
        var result = await update.RestartAndUpdate();

        Assert.Equal("5.1.0", found.Version);
        var installer = Path.Combine(ApplicationContext.AppData.UpdateFolder, Path.GetFileName(new Uri(found.DownloadLink).LocalPath));
        Assert.Equal(fixture.Server.State.Release.InstallerText, File.ReadAllText(installer));
        if (OperatingSystem.IsLinux())
        {
            // No installer on Linux: the update is found and downloaded, its installation refused.
            Assert.Equal(SetupInstallOutcome.Failed, result.Outcome);
        }
    }

    [Fact]
    public async Task A_build_below_the_minimal_supported_version_asks_for_the_update()
    {
        var update = Get<IUpdateService>();
        try
        {
            await fixture.PostAdmin("release?minimal_supported_version=99.0");
            Assert.True(await update.CheckForUpdates());

            Assert.True(update.HasCriticalUpdate);
            Assert.Equal(LoggedOutStatus.UpdateRequired, Assert.IsType<LoggedOutAuthInfo>(State.AuthInfo).Status);
        }
        finally
        {
            await fixture.PostAdmin("release?minimal_supported_version=");
            await update.CheckForUpdates();
        }

        Assert.False(update.HasCriticalUpdate);
    }

    [Fact]
    public async Task A_problem_report_is_collected_zipped_and_received()
    {
        var sent = await Get<IFeedbackService>().SendFeedback("The upload button does nothing.", FeedbackType.BugReport);

        Assert.True(sent);
        var report = Reports("The upload button does nothing.").Single();
        using var logs = ZipFile.OpenRead(Path.Combine(report, "Logs.zip"));
        Assert.Contains(logs.Entries, e => e.Name.EndsWith(".log"));
        var reportInfo = JObject.Parse(File.ReadAllText(Path.Combine(report, "ReportInfo.txt")));
        Assert.True((int)reportInfo["SystemDiagnosticsInfo"]!["ProcessorCount"]! > 0);
        Assert.True((int)reportInfo["LogsSummary"]!["FilesAdded"]! > 0);
    }

    [Fact]
    public async Task The_diagnostic_report_that_the_start_sets_going_sends_itself()
    {
        // what the report's timer runs, 5 minutes after the start and then every half hour
        typeof(ReportAutomation).GetMethod("TimerCallback", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Get<ReportAutomation>(), [null]);

        await Until(() => Reports("[AutoReport] Diagnostic report").Any());
    }

    /// <summary>The problem reports that the stand-in received with the text in their body.</summary>
    private IEnumerable<string> Reports(string text)
    {
        var folder = Path.Combine(fixture.Server.State.StateDir, "error_reports");
        return Directory.Exists(folder)
            ? Directory.GetDirectories(folder).Where(report =>
                File.Exists(Path.Combine(report, "fields.json"))
                && ((string?)JObject.Parse(File.ReadAllText(Path.Combine(report, "fields.json")))["error_report[body]"])?.Contains(text) == true)
            : [];
    }
}
