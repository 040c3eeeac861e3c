using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.Interfaces;
using IxraRia.Common.DependencyInjection;
using IxraRia.Core.Domain.Services.Uploads;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Presentation.Controls.DragAndDrop;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.ViewModels.MultiFileUpload;
using IxraRia.Presentation.ViewModels.UploadsHistory;
using IxraRia.Presentation.Views;
using IxraRia.Presentation.Views.Notifications;
using IxraRia.Presentation.Views.UploadsHistory;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using IxraRia.Uploads.Application.UseCases;
using static IxraRia.Presentation.Tests.PresentationFixture;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Presentation.Tests;

/// <summary>
/// The uploads history's row actions. The history turns them off while the drive is disconnected, and the drive
/// cannot mount here (no Dokan), so the history is built as the program builds it but with a connected drive.
/// </summary>
[Collection(PresentationCollection.Name)]
public sealed class UploadsHistoryActionsTests(PresentationFixture fixture)
{
    private const long AccountId = 5001;

    [AvaloniaFact]
    public async Task Finished_row_opens_its_file_folder_and_web_page_and_edits_and_notifies()
    {
        await SignInAsync();
        // the client is notified from the row, not with the upload
        var settings = Get<IUserSettingsService>();
        var preferences = settings.GetUserPreferences();
        preferences.InformClientsAboutUpload = false;
        settings.SetUserPreferences(preferences);
        var job = await UploadAsync(fixture.File("Engagement letter.pdf", "%PDF-1.4 letter"));
        var app = ShowApp("main");
        var (window, _) = await ShowConnectedHistoryAsync(job);
        var row = Row<FinishedUploadRow>(window, job);
        Hover(window, row);
        Assert.True(ById(row, "uploadHistoryDeleteBtn").IsEffectivelyVisible);

        // a mounted drive's tree holds the uploaded document; here it is looked up as the drive looks up a missing one
        for (var tries = 0; tries < 50 && await Get<IDriveEntryInfoResolver>().ResolveDocument(AccountId, 7002, job.UploadedDocument!.Id) is null; tries++)
        {
            await Task.Delay(100);
        }

        Click(window, ById(row, "uploadItemFileNameBtn"));
        Click(window, ById(row, "uploadItemFolderNameBtn"));
        Click(window, ById(row, "uploadItemShowInWebBtn"));

        var documentId = job.UploadedDocument!.Id;
        Click(window, ById(row, "uploadItemSendNotificationBtn"));
        await Until(() => fixture.Server.State.Docs.Single(d => d.Id == documentId).NotificationState == "sent", 45);
        // the row is made again with the state the server reports after the notification
        await Until(() => FindRow<FinishedUploadRow>(window, job)?.DataContext is FinishedUploadViewModel
        {
            ClientNotificationStatus: ClientNotificationStatus.Notified
        });
        row = Row<FinishedUploadRow>(window, job);
        Hover(window, row);
        Click(window, ById(row, "uploadItemEditBtn"));
        await Until(() => Find<EditPageView>(app) is not null);
        ((TextBox)ById(app, "editUploadFileName")).Text = "Engagement letter final";
        ((TextBox)ById(app, "editUploadDescription")).Text = "Countersigned";
        Click(app, ById(app, "editUploadSaveBtn"));
        await Until(() => fixture.Server.State.Docs.Single(d => d.Id == documentId) is { Name: "Engagement letter final.pdf", Notes: "Countersigned" });
        await Until(() => Find<EditPageView>(app) is null && job.FinalName == "Engagement letter final.pdf");
        window.Close();
        app.Close();
    }

    [AvaloniaFact]
    public async Task Failed_row_retries_the_upload_and_removes_it_from_the_history()
    {
        await SignInAsync();
        var failed = Register(Failed(fixture.File("Payroll.pdf", "%PDF-1.4 payroll"), UploadErrorCodes.ServerError));
        var refused = Register(Failed(fixture.File("Blank.pdf", "%PDF"), UploadErrorCodes.EmptyFile, isValidationError: true));
        var (window, _) = await ShowConnectedHistoryAsync(failed, refused);

        Click(window, ById(Row<FailedUploadRow>(window, failed), "failedUploadRetryBtn"));
        await Until(() => failed.Status == UploadJobStatus.Finished, 20);
        Assert.Contains(fixture.Server.State.Docs, d => d.Id == failed.UploadedDocument!.Id && d.Name == "Payroll.pdf");

        var refusedRow = Row<FailedUploadRow>(window, refused);
        Assert.False(ById(refusedRow, "failedUploadRetryBtn").IsEffectivelyVisible);
        Click(window, ById(refusedRow, "failedUploadDeleteBtn"));
        await Until(() => Get<IUploadHistoryService>().GetJob(refused.Id) is null && FindRow<FailedUploadRow>(window, refused) is null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Rows_deliver_and_delete_and_a_protected_document_is_refused()
    {
        await SignInAsync();
        var first = await UploadAsync(fixture.File("Form 1040 2025.pdf", "%PDF-1.4 return"));
        var second = await UploadAsync(fixture.File("Form 8879 2025.pdf", "%PDF-1.4 authorization"));
        // a row of a document that was locked on the web after its upload: its policy in the history is the old one
        var locked = Register(Finished(fixture.File("Form 1040 2023 (signed).txt", "signed"),
            new() { Id = 8003, AccountId = AccountId, ParentId = 7002, Name = "Form 1040 2023 (signed).txt" }));
        var (window, history) = await ShowConnectedHistoryAsync(first, second, locked);

        var firstRow = Row<FinishedUploadRow>(window, first);
        Hover(window, firstRow);
        Click(window, ById(firstRow, "uploadItemDeliveryBtn"));
        await Until(() => fixture.Server.State.Docs.Single(d => d.Id == first.UploadedDocument!.Id).TaxReturnId is not null, 20);

        var lockedRow = Row<FinishedUploadRow>(window, locked);
        Hover(window, lockedRow);
        Click(window, ById(lockedRow, "uploadHistoryDeleteBtn"));
        Confirm(window);
        await Until(() => history.Uploads.Any(row => row.UploadJobId == locked.Id) && !history.JobsAwaitingDeletion.Any(), 20);
        Assert.Null(fixture.Server.State.Docs.Single(d => d.Id == 8003).DeletedAt);

        Select(window, first);
        Select(window, second);
        Assert.True(history.CanExecuteBulkDelivery);
        Click(window, ById(window, "uploadsBulkDeliveryBtn"));
        Click(window, ById(window, "uploadsBulkDeleteBtn"));
        Confirm(window);
        await Until(() => !history.JobsAwaitingDeletion.Any() && Get<IUploadHistoryService>().GetJob(first.Id) is null
                          && Get<IUploadHistoryService>().GetJob(second.Id) is null, 20);
        Assert.All(new[] { first, second }, job => Assert.NotNull(fixture.Server.State.Docs.Single(d => d.Id == job.UploadedDocument!.Id).DeletedAt));
        Get<IUploadHistoryService>().RemoveJob(locked.Id);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Files_dropped_on_the_history_and_on_the_upload_page_are_added()
    {
        await SignInAsync();
        var app = ShowApp("main");
        await Until(() => Find<UploadsHistoryView>(app) is not null);
        var receipt = fixture.File("Receipt.pdf", "%PDF-1.4 receipt");
        Drop(app, Find<UploadsHistoryView>(app)!.FindControl<DropZoneOverlay>("DropZone")!, receipt);
        await Until(() => Find<MultiFileUploadPageView>(app) is not null);
        var page = (MultiFileUploadPageViewModel)Find<MultiFileUploadPageView>(app)!.DataContext!;
        await Until(() => page.Uploads.Any(file => file.FilePath == receipt));

        // a dropped folder brings its files
        var invoice = fixture.File("Invoice.pdf", "%PDF-1.4 invoice");
        Drop(app, Find<MultiFileUploadPageView>(app)!.FindControl<DropZoneOverlay>("DropZone")!, Path.GetDirectoryName(invoice)!);
        await Until(() => page.Uploads.Count == 2 && page.Uploads.Any(file => file.FilePath == invoice));
        page.CancelCommand.Execute().Subscribe();
        app.Close();
    }

    /// <summary>The program's uploads history view and view model, its rows' services built on a connected drive.</summary>
    private static async Task<(Window, UploadsHistoryViewModel)> ShowConnectedHistoryAsync(params UploadJob[] jobs)
    {
        var services = ServiceContainer.Scope.ServiceProvider;
        var drive = new ConnectedDriveService();
        var explorer = new DriveExplorerService(ActivatorUtilities.CreateInstance<DriveEntryInfoResolver>(services, drive));
        var rows = ActivatorUtilities.CreateInstance<UploadViewModelFactory>(services, explorer);
        var history = ActivatorUtilities.CreateInstance<UploadsHistoryViewModel>(services, drive, rows);
        var window = Show(new UploadsHistoryView(), history, "history-connected", 1200, 800);
        await history.InitAsync();
        await Until(() => !history.IsHistoryDisabled && jobs.All(job => FindRow<UploadRowControl>(window, job) is not null));
        return (window, history);
    }

    private static T? FindRow<T>(Window window, UploadJob job) where T : UploadRowControl =>
        window.GetVisualDescendants().OfType<T>().FirstOrDefault(row => row.DataContext is UploadViewModel vm && vm.UploadJobId == job.Id);

    private static T Row<T>(Window window, UploadJob job) where T : UploadRowControl => FindRow<T>(window, job)!;

    private static Control ById(Visual root, string automationId) =>
        root.GetVisualDescendants().OfType<Control>().First(control => AutomationProperties.GetAutomationId(control) == automationId);

    private static void Hover(Window window, Control control)
    {
        window.MouseMove(Aim(window, () => control));
        Dispatcher.UIThread.RunJobs();
    }

    private static void Click(Window window, Control control) => Click(window, () => control);

    private static void Click(Window window, Func<Control> find)
    {
        window.MouseMove(Aim(window, find));
        var point = Aim(window, find); // a row under the pointer shows its actions in place of its badges: aim again
        window.MouseMove(point);
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Where the pointer hits the control: rows moved by a replaced or restored row take their places, on screen too,
    /// before the pointer is aimed.
    /// </summary>
    private static Point Aim(Window window, Func<Control> find)
    {
        for (var attempt = 0; attempt < 20; attempt++)
        {
            window.UpdateLayout();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            var control = find();
            if (control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window) is { } point
                && window.InputHitTest(point) is Visual hit && (hit == control || hit.GetVisualAncestors().Contains(control)))
            {
                return point;
            }
        }

        throw new InvalidOperationException("The control is not where the pointer can reach it.");
    }

    private static void Select(Window window, UploadJob job) =>
        Click(window, () => window.GetVisualDescendants().OfType<Controls.CheckBox.LanneTecCheckBox>()
            .First(box => box.IsEffectivelyVisible && box.DataContext is UploadViewModel vm && vm.UploadJobId == job.Id));

    private static void Confirm(Window window)
    {
        var snack = window.GetVisualDescendants().OfType<SnackNotificationControl>().Last();
        snack.FindControl<Button>("ActionButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static void Drop(Window window, Control target, string path)
    {
        // the paths as the X11 and Windows drag sources hand them over
        var data = new DataObject();
        data.Set(DataFormats.FileNames, new[] { path });
        var point = Aim(window, () => target);
        window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy);
        Dispatcher.UIThread.RunJobs();
    }

    private static UploadJobArgs Args(string path) => new()
    {
        AccountId = AccountId,
        AccountName = "Alder Holdings LLC",
        Directory = new Directory { Id = 7002, AccountId = AccountId, ParentId = 7001, Name = "Shared with client" },
        Source = new LocalDocument(path),
        FinalName = Path.GetFileName(path),
        PathIds = [7001, 7002],
    };

    private static async Task<UploadJob> UploadAsync(string path)
    {
        var job = await Get<StartUploadUseCase>().Run(Args(path));
        await Until(() => job.Status == UploadJobStatus.Finished, 20);
        return job;
    }

    private static UploadJob Failed(string path, string errorCode, bool isValidationError = false)
    {
        var job = new UploadJob(Args(path));
        job.Start();
        job.CompleteWithError(errorCode, isValidationError);
        return job;
    }

    private static UploadJob Finished(string path, global::IxraRia.Core.Domain.Entities.Document document)
    {
        var job = new UploadJob(Args(path));
        job.Start();
        job.CompleteWithSuccess(document);
        return job;
    }

    private static UploadJob Register(UploadJob job)
    {
        Get<IUploadHistoryService>().RegisterUpload(job);
        return job;
    }

    private sealed class ConnectedDriveService : IDriveService
    {
        public event EventHandler DriveStateChanged { add { } remove { } }
        public DriveState DriveState { get; } = new DriveConnectedState();
        public bool IsMounted => true;
        public string DrivePath => "/drive";
        public Task MountAsync() => Task.CompletedTask;
        public void Unmount() { }
    }
}
