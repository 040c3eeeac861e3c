using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.Configuration;
using IxraRia.Drive.Win.Application;
using IxraRia.Presentation.Core.Win;
using IxraRia.TestSupport;

[assembly: AvaloniaTestApplication(typeof(IxraRia.Presentation.Tests.TestApp))]

namespace IxraRia.Presentation.Tests;

/// <summary>The program's Avalonia application (App.axaml: theme, resources, control themes), headless.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont()
        .UseReactiveUI();
}

/// <summary>
/// The stand-in server and the services built as the program builds them (<see cref="StandInAppFixture"/>):
/// DependencyBuilder with the command line's configuration (pointed at the stand-in) and the head's platform
/// configurations; the analytics events are recorded (IDependencyOverrides). The application is started. Waiting runs the
/// UI thread's jobs.
/// </summary>
public sealed class PresentationFixture : StandInAppFixture
{
    public PresentationFixture() : base("presentation") => WhileWaiting = () => Dispatcher.UIThread.RunJobs();

    /// <summary>Sets the stand-in's release feed: the latest version and the minimal version it still serves.</summary>
    public Task SetReleaseAsync(string version, string minimalSupportedVersion) =>
        PostAdmin($"release?version={version}&minimal_supported_version={minimalSupportedVersion}");

    /// <summary>Signs in as <paramref name="email"/> unless signed in already, and waits for the session's services.</summary>
    public static async Task SignInAsync(string email = Email, string password = Password)
    {
        if (State.AuthInfo.State != AuthState.LoggedIn)
        {
            await Get<ILoginService>().LogIn(new Domain.ApiArgs.LoginArgs(email, password, 3600, null!));
        }

        await Until(() => State.AuthInfo.State == AuthState.LoggedIn && LoginScope.TryGet<IAccountsService>(out _));
    }

    /// <summary>
    /// Shows the view with its view model in a window as the app's content area (where dialogs and notifications go);
    /// with IXRARIA_TEST_SHOTS set, the frame is written there as a PNG.
    /// </summary>
    public static Window Show(Control view, object? viewModel, string name, double width = 1000, double height = 700)
    {
        view.DataContext = viewModel;
        var contentArea = new Border { Child = view };
        var window = new Window { Width = width, Height = height, Content = contentArea };
        App.CurrentContentArea = contentArea;
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Shot(window, name);
        return window;
    }

    /// <summary>The program's window with its view model, as App opens it: the page of the application's state.</summary>
    public static Views.ApplicationWindow ShowApp(string name)
    {
        var window = new Views.ApplicationWindow { DataContext = Get<ViewModels.ApplicationViewModel>() };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Shot(window, name);
        return window;
    }

    /// <summary>The first control of the type shown in the window (popups and the dialog layer included).</summary>
    public static T? Find<T>(Visual root) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().FirstOrDefault(control => control.IsEffectivelyVisible)
        ?? Avalonia.Controls.Primitives.AdornerLayer.GetAdornerLayer(root)?.GetVisualDescendants().OfType<T>()
            .FirstOrDefault(control => control.IsEffectivelyVisible);

    /// <summary>Whether a visible text block of the window shows the text.</summary>
    public static bool Shows(Visual root, string text) =>
        root.GetVisualDescendants().Concat(Avalonia.Controls.Primitives.AdornerLayer.GetAdornerLayer(root)?.GetVisualDescendants() ?? [])
            .OfType<TextBlock>().Any(block => block.IsEffectivelyVisible && block.Text?.Contains(text) == true);

    public static void Shot(Window window, string name)
    {
        if (Environment.GetEnvironmentVariable("IXRARIA_TEST_SHOTS") is { Length: > 0 } folder)
        {
            // let the page transitions end first
            for (var tick = 0; tick < 10; tick++)
            {
                Thread.Sleep(40);
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Dispatcher.UIThread.RunJobs();
            }

            window.CaptureRenderedFrame()?.Save(Path.Combine(folder, name + ".png"));
        }
    }

    protected override void BuildServices() => DependencyBuilder.Build(
        [new ConfigurationDependencyConfig(Args), new WindowsPresentationDependencyConfig(), new WinDriveDependencyConfig()],
        new AnalyticsOverride(RecordedAnalytics()));

    private sealed class AnalyticsOverride(ServiceDescriptor analytics) : IDependencyOverrides
    {
        public IReadOnlyList<ServiceDescriptor> Replacements { get; } = [analytics];
    }
}

[CollectionDefinition(Name)]
public sealed class PresentationCollection : ICollectionFixture<PresentationFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "Presentation";
}
