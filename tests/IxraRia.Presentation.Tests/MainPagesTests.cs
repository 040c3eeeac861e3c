using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IxraRia.Presentation.Controls.MultiFileUpload;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.Services.Dialog;
using IxraRia.Presentation.ViewModels;
using IxraRia.Presentation.ViewModels.MultiFileUpload;
using IxraRia.Presentation.ViewModels.UploadsHistory;
using IxraRia.Presentation.Views;
using IxraRia.Presentation.Views.Dialogs;
using IxraRia.Presentation.Views.Notifications;
using IxraRia.Presentation.Views.UploadsHistory;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using IxraRia.Uploads.Application.UseCases;
using IxraRia.Uploads.Application.Services;
using IxraRia.Common.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Lang = IxraRia.Presentation.Assets.Lang.Resources;
using static IxraRia.Presentation.Tests.PresentationFixture;

namespace IxraRia.Presentation.Tests;

/// <summary>The pages of the signed-in window (Home, uploads history, upload, edit, settings) and its dialogs.</summary>
[Collection(PresentationCollection.Name)]
public sealed class MainPagesTests(PresentationFixture fixture)
{
    private const long AccountId = 5001;

    [AvaloniaFact]
    public async Task Uploads_history_shows_loading_then_rows_of_each_kind()
    {
        await SignInAsync();
        var finished = await UploadAsync(fixture.File("Engagement letter.pdf", "%PDF-1.4 letter"));
        var failed = await UploadAsync(Path.Combine(fixture.Folder, "gone.pdf"));
        await Until(() => !finished.IsIncomplete && !failed.IsIncomplete, 20);
        var running = new UploadJob(Args(fixture.File("Organizer.pdf", "%PDF-1.4 organizer")));
        running.Start();
        Get<IUploadHistoryService>().RegisterUpload(running);

        var history = Get<UploadsHistoryViewModel>();
        var window = Show(new UploadsHistoryView(), history, "history-loading");
        Assert.NotNull(Find<UploadsHistoryLoadingState>(window));

        await history.InitAsync();
        await Until(() => Find<FinishedUploadRow>(window) is not null && Find<FailedUploadRow>(window) is not null
                          && Find<UploadInProgressRow>(window) is not null);
        Assert.True(Shows(window, "Engagement letter"));
        Assert.True(Shows(window, Lang.UploadsHistoryFailureErrorFileNotFound));
        Shot(window, "history-rows");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Upload_page_uploads_the_files_into_the_folder_picked_in_its_tree()
    {
        await SignInAsync();
        var window = ShowApp("main");
        Get<INavigationService>().GoToUploads(new LocalDocument(fixture.File("Bank statement.pdf", "%PDF-1.4 statement")));
        await Until(() => Find<MultiFileUploadPageView>(window) is not null);
        var page = (MultiFileUploadPageViewModel)Find<MultiFileUploadPageView>(window)!.DataContext!;
        await Until(() => page.Accounts.Count > 0);

        page.SelectedAccount = page.Accounts.First(account => account.Id == AccountId);
        await Until(() => page.Folders.Count > 0 && Shows(window, "Bank statement.pdf"));
        var picker = window.GetVisualDescendants().OfType<FolderSelectComboBox>().Single();
        picker.IsDropDownOpen = true;
        await Until(() => FolderButton(picker, "Shared with client") is not null);
        Shot(window, "upload-page");
        var banner = window.GetVisualDescendants().OfType<Border>().Single(b => AutomationProperties.GetAutomationId(b) == "uploadInfoBanner");
        AssertTextsWhole(banner, banner, new Rect(banner.Bounds.Size));
        FolderButton(picker, "Shared with client")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(7002, page.Uploads.Single().SelectedFolder?.Id);

        page.UploadCommand.Execute().Subscribe();
        await Until(() => Find<HomePageView>(window) is not null);
        await Until(() => Get<IUploadHistoryService>().GetUploadHistory()
            .Any(job => job.FinalName == "Bank statement.pdf" && job.Status == UploadJobStatus.Finished), 20);
        window.Close();
    }

    private static Button? FolderButton(FolderSelectComboBox picker, string name) =>
        picker.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.Popup>().Single().Child?
            .GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(button => button.Classes.Contains(FolderTreeDropDown.FolderSelectButtonClass) && Equals(button.Content, name));

    [AvaloniaFact]
    public async Task Edit_and_settings_pages_open_from_Home()
    {
        await SignInAsync();
        var finished = await UploadAsync(fixture.File("Invoice 2024.pdf", "%PDF-1.4 invoice"));
        await Until(() => !finished.IsIncomplete, 20);
        var window = ShowApp("main");
        var row = (FinishedUploadViewModel)Get<IUploadViewModelFactory>().CreateUploadViewModel(finished);

        Get<INavigationService>().GoToEditPage(row);
        await Until(() => Find<EditPageView>(window) is not null && Shows(window, Lang.EditUploadHeaderText));
        var edit = (EditPageViewModel)Find<EditPageView>(window)!.DataContext!;
        Assert.Equal("Invoice 2024", edit.FileName);
        Shot(window, "edit-page");
        // a name that cannot be saved keeps the page open with its error
        edit.FileName = "";
        ((System.Windows.Input.ICommand)edit.SaveCommand).Execute(null);
        Assert.Same(edit, ((MainViewModel)((ApplicationViewModel)window.DataContext!).CurrentPage).CurrentPage);
        await Until(() => Shows(window, Lang.EditUploadEmptyFileNameErrorText));
        Get<INavigationService>().GoToPreviousPage();

        Get<INavigationService>().GoToSettings();
        await Until(() => Find<SettingsPageView>(window) is not null);
        Assert.True(Shows(window, ApplicationViewModel.LoggedInUserInfo.FullName));
        Shot(window, "settings-page");
        Get<INavigationService>().GoToPreviousPage();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Home_opens_the_report_and_printer_dialogs()
    {
        await SignInAsync();
        var window = ShowApp("main");
        await Until(() => Find<HomePageView>(window) is not null);
        var home = (HomePageViewModel)Find<HomePageView>(window)!.DataContext!;

        home.ReportProblemCommand.Execute(null);
        await Until(() => Find<ReportProblemView>(window) is not null);
        Shot(window, "report-problem");
        var form = Find<ReportProblemView>(window)!;
        AssertTextsWhole(form, form, new Rect(form.Bounds.Size));
        var report = (ReportProblemViewModel)Find<ReportProblemView>(window)!.DataContext!;
        report.ReportText = "The history does not show my upload.";
        Find<ModalDialogControl>(window)!.TryApply();
        await Until(() => Find<ReportProblemView>(window) is null && Find<SnackNotificationControl>(window) is not null);
        Assert.True(Shows(window, Lang.ReportProblemSuccessNotificationText));
        Shot(window, "snack-bar");

        home.ShowPrinterStatusCommand.Execute(null);
        await Until(() => Find<PrinterHealthStatusView>(window) is not null);
        Shot(window, "printer-status");
        Find<ModalDialogControl>(window)!.TryApply();
        await Until(() => Find<PrinterHealthStatusView>(window) is null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Home_footer_shows_its_cards_beside_its_buttons_each_text_whole()
    {
        await SignInAsync();
        var history = Get<IUploadHistoryService>();
        history.RemoveJobs(history.GetUploadHistory().Select(job => job.Id).ToList());
        // here the driver is missing (the drive's longest description); a printer status that is not healthy shows its card
        await AssertFooterFitsAsync(new UnknownPrinterStatus(), "home-footer-printer");

        var finished = await UploadAsync(fixture.File("Receipt.pdf", "%PDF-1.4 receipt")); // a row: Upload files shows
        await Until(() => !finished.IsIncomplete, 20);
        await AssertFooterFitsAsync(Get<IPrinterHealthStatusService>(), "home-footer-upload");
    }

    private static async Task AssertFooterFitsAsync(IPrinterHealthStatusService printer, string name)
    {
        var home = ActivatorUtilities.CreateInstance<HomePageViewModel>(ServiceContainer.Scope.ServiceProvider, printer);
        var window = Show(new HomePageView(), home, name, 944, 520); // Home's size in the 960 x 600 main window
        await home.InitAsync();
        await Until(() => home.UploadsHistoryViewModel.IsInitialized);
        Shot(window, name);

        var footer = window.GetVisualDescendants().OfType<Control>().Single(c => c.Name == "driveStateText").GetVisualAncestors().OfType<Grid>()
            .First(grid => grid.ColumnDefinitions.Count == 2 && grid.ColumnDefinitions[1].Width.IsAuto && grid.GetValue(Grid.RowProperty) == 1);
        AssertTextsWhole(footer.Children[0], footer, new Rect(0, 0, footer.ColumnDefinitions[0].ActualWidth, footer.Bounds.Height));
        window.Close();
    }

    /// <summary>Each text shown under the root lies inside the area (in the coordinates of relativeTo), whole.</summary>
    private static void AssertTextsWhole(Visual root, Visual relativeTo, Rect area)
    {
        foreach (var text in root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible))
        {
            var bounds = new Rect(text.TranslatePoint(default, relativeTo)!.Value, text.Bounds.Size);
            Assert.True(area.Inflate(0.5).Contains(bounds), $"'{text.Text}' at {bounds} outside {area}");
            Assert.True(text.TextLayout.Width <= text.Bounds.Width + 0.5, $"'{text.Text}' cut at {text.Bounds.Width}");
        }
    }

    private sealed class UnknownPrinterStatus : IPrinterHealthStatusService
    {
        public Task<PrinterHealthStatus> GetPrinterHealthStatusAsync() => Task.FromResult(PrinterHealthStatus.Unknown);
    }

    [AvaloniaFact]
    public async Task Message_confirmation_and_warning_dialogs_answer_with_the_button_pressed()
    {
        await SignInAsync();
        var window = ShowApp("main");

        var confirmation = DialogService.ShowConfirmation("Quit LanneTec?", "Uploads in progress stop.");
        await Until(() => Find<MessageBoxControl>(window) is not null);
        Shot(window, "confirmation");
        Find<MessageBoxControl>(window)!.FindControl<Controls.Buttons.LanneTecPrimaryButton>("OkButton")!
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Assert.True(await confirmation);

        var warning = Get<IUploadConfirmationDialogService>().ConfirmRemoveAllAsync(3);
        await Until(() => Find<WarningConfirmationDialogControl>(window) is not null);
        Assert.True(Shows(window, UploadConfirmationDialogService.BuildRemoveAllTitle(3)));
        Shot(window, "warning");
        Find<WarningConfirmationDialogControl>(window)!.FindControl<Controls.Buttons.LanneTecSecondaryButton>("CancelButton")!
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Assert.False(await warning);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_confirmation_notification_pressed_on_its_button_runs_its_action()
    {
        await SignInAsync();
        var window = ShowApp("main");
        await Until(() => Find<HomePageView>(window) is not null);
        await fixture.SetReleaseAsync("5.2.0", ""); // the update banner moves the content area, and the notification, down
        try
        {
            await Get<Application.Interfaces.IUpdateService>().CheckForUpdates();
            await Until(() => Find<UpdateBannerView>(window) is not null, 20);
        }
        finally
        {
            await fixture.SetReleaseAsync("5.1.0", "");
        }

        var confirmed = false;
        Get<IAppNotificationService>().ShowConfirmationNotification("Delete Receipt.pdf?", "", () => confirmed = true, "Delete", "Cancel");
        await Until(() => Find<SnackNotificationControl>(window) is not null);

        // the press reaches the window's pointer hook first, then the button: the notification stays for the click
        var snack = Find<SnackNotificationControl>(window)!;
        var button = snack.FindControl<Button>("ActionButton")!;
        var adorner = snack.GetVisualAncestors().OfType<Control>().First(c => AdornerLayer.GetAdornedElement(c) is not null);
        var point = AdornerLayer.GetAdornedElement(adorner)!.TranslatePoint(
            button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), adorner)!.Value, window)!.Value;
        window.MouseMove(point);
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        Assert.True(confirmed);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Update_banner_offers_the_newer_release_of_the_feed()
    {
        await SignInAsync();
        var window = ShowApp("main");
        await fixture.SetReleaseAsync("5.2.0", "");
        try
        {
            // the feed is read again (as the session's update check does): the newer release reaches the banner
            await Get<Application.Interfaces.IUpdateService>().CheckForUpdates();
            await Until(() => Find<UpdateBannerView>(window) is not null, 20);
        }
        finally
        {
            await fixture.SetReleaseAsync("5.1.0", "");
        }

        var banner = (UpdateBannerViewModel)Find<UpdateBannerView>(window)!.DataContext!;
        Assert.True(banner.IsUpdateAvailable);
        Assert.True(Shows(window, banner.HintText));
        Shot(window, "update-banner");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Update_banner_of_the_window_still_snoozes_after_a_session_ended()
    {
        await SignInAsync();
        var window = ShowApp("main");
        await SignOutAsync(); // the window's banner outlives the session's scope
        var snooze = Get<IUpdateNotificationSnoozeDataStore>();
        await fixture.SetReleaseAsync("5.3.0", "");
        try
        {
            await Get<Application.Interfaces.IUpdateService>().CheckForUpdates();
            await Until(() => Find<UpdateBannerView>(window) is not null, 20);
            var banner = (UpdateBannerViewModel)Find<UpdateBannerView>(window)!.DataContext!;
            banner.SnoozeUpdateCommand.Execute(null);
            await Until(() => !banner.IsUpdateAvailable);
            Assert.Equal("5.3.0", (await snooze.Get())?.UpdateVersion);
        }
        finally
        {
            await snooze.Delete();
            await fixture.SetReleaseAsync("5.1.0", "");
            window.Close();
        }
    }

    private static UploadJobArgs Args(string path) => new()
    {
        AccountId = AccountId,
        AccountName = "Alder Holdings LLC",
        Directory = new global::IxraRia.Core.Domain.Entities.Directory { Id = 7002, AccountId = AccountId, ParentId = 7001, Name = "Shared with client" },
        Source = new LocalDocument(path),
        FinalName = Path.GetFileName(path),
        PathIds = [7001, 7002],
    };

    private static Task<UploadJob> UploadAsync(string path) => Get<StartUploadUseCase>().Run(Args(path));
}
