using IxraRia.Application;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using IxraRia.Uploads.Application.Services;
using static IxraRia.Uploads.Application.Tests.UploadsFixture;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Uploads.Application.Tests;

[Collection(UploadsCollection.Name)]
public class MigrationTests(UploadsFixture fixture) : IAsyncLifetime
{
    // A profile of its own, whose history only the migration brings.
    private const string Email = "carla@multi.example";
    private const string Password = "TwoFirms-2024!";
    private const long FirmId = 102;

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => SignOutAsync();

    [Fact]
    public async Task A_pre_4_10_history_is_moved_into_the_profile_once_at_start()
    {
        await fixture.SignInAsync(Email, Password, FirmId);
        var userInfo = Get<IUserInfo>();
        var profileKey = ApplicationContext.FirmUserStorage.ProfileKey(userInfo.Firm, userInfo.UserId!.Value.ToString());
        var historyFile = UploadsHistoryStorageFactory.HistoryFilePath(userInfo);
        await SignOutAsync();
        Assert.False(File.Exists(historyFile));

        // A history as 4.x before 4.10 left it, in the shared folder under the profile's key.
        var legacyFile = Path.Combine(ApplicationContext.AppData.AppFolder, profileKey + "-upload-history.data");
        var job = new UploadJob(new UploadJobArgs
        {
            AccountId = 6001, AccountName = "Alpine Dental Group", FinalName = "Payroll summary Q3.txt",
            Directory = new Directory { Id = 7103, AccountId = 6001, ParentId = 7101, Name = "Payroll" },
            Source = new LocalDocument(Path.Combine(fixture.Folder, "Payroll summary Q3.txt")),
        });
        job.CompleteWithSuccess(new Document { Id = 8101, AccountId = 6001, ParentId = 7103, Name = "Payroll summary Q3.txt" });
        var legacy = new UploadHistoryStorage(legacyFile, new UploadHistoryJournal(legacyFile));
        legacy.RecordChange([], [job]);
        legacy.SaveNow([job], legacy.LastRecordedSequence);

        await fixture.RestartAsync();
        Assert.False(File.Exists(legacyFile));
        Assert.True(File.Exists(historyFile));

        // A file that shows up again under the old name never replaces the profile's history.
        File.WriteAllText(legacyFile, "left behind");
        await fixture.RestartAsync();
        Assert.True(File.Exists(legacyFile));

        await fixture.SignInAsync(Email, Password, FirmId);
        var migrated = Assert.Single(Get<IUploadHistoryService>().GetUploadHistory());
        Assert.Equal((job.Id, UploadJobStatus.Finished, 8101L), (migrated.Id, migrated.Status, migrated.UploadedDocument!.Id));
    }
}
