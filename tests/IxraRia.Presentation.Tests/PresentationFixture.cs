using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Analytics;
using IxraRia.Application;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using IxraRia.Configuration.Instance;
using IxraRia.Drive.Win.Application;
using IxraRia.Presentation.Core.Win;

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
/// The stand-in server on a free 127.0.0.1 port and the services built as the program builds them: DependencyBuilder
/// with the command line's configuration (pointed at the stand-in) and the head's platform configurations; the
/// analytics events are dropped (IDependencyOverrides). The application is started.
/// </summary>
public sealed class PresentationFixture : IAsyncLifetime
{
    public const string Email = "anna@harbor.example";
    public const string Password = "Harbor-2024!";

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ixraria-presentation-tests-" + Guid.NewGuid().ToString("N"));

    public StandInServer.StandInServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        Server = await StandInServer.StandInServer.StartAsync("http://127.0.0.1:0", StandInServer.StandInServer.DefaultDataFile,
            Path.Combine(Folder, "server"));
        var server = Server.BaseUri.ToString().TrimEnd('/');
        string[] args =
        [
            "/EnableMultiInstance:true", $"/ApplicationInstanceId:{Guid.NewGuid()}", $"/Profile:{Path.Combine(Folder, "profile")}",
            $"/BaseApplicationUrl:{server}", $"/BaseAuthUrl:{server}", $"/BaseCableUrl:{server}", $"/ReleaseStorageUrl:{server}/desktop/",
        ];

        ApplicationInstanceContext.Initialize(ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(args));
        LogManager.Configure(ApplicationContext.AppData.LogFolder, new LogOptions());

        DependencyBuilder.Build(
            [new ConfigurationDependencyConfig(args), new WindowsPresentationDependencyConfig(), new WinDriveDependencyConfig()],
            new AnalyticsOverride());

        var initializer = Get<IApplicationInitializer>();
        await initializer.Start(CancellationToken.None);
        Assert.True(initializer.IsInitialized);
    }

    public async Task DisposeAsync()
    {
        await Get<IGracefulShutdown>().ShutdownAsync();
        ServiceContainer.Reset();
        await Server.DisposeAsync();
        LogManager.Release();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    /// <summary>A file in the test folder with the given content.</summary>
    public string File(string name, string content)
    {
        var path = Path.Combine(Folder, "files", Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Sets the stand-in's release feed: the latest version and the minimal version it still serves.</summary>
    public async Task SetReleaseAsync(string version, string minimalSupportedVersion)
    {
        using var http = new HttpClient();
        (await http.PostAsync(new Uri(Server.BaseUri,
            $"_stand-in/release?version={version}&minimal_supported_version={minimalSupportedVersion}"), null)).EnsureSuccessStatusCode();
    }

    public static T Get<T>() where T : notnull => ServiceContainer.Get<T>();

    public static AppState State => Get<IAppStateProvider>().CurrentState;

    /// <summary>Signs in as <paramref name="email"/> unless signed in already, and waits for the session's services.</summary>
    public static async Task SignInAsync(string email = Email, string password = Password)
    {
        if (State.AuthInfo.State != AuthState.LoggedIn)
        {
            await Get<ILoginService>().LogIn(new Domain.ApiArgs.LoginArgs(email, password, 3600, null!));
        }

        await Until(() => State.AuthInfo.State == AuthState.LoggedIn && LoginScope.TryGet<IAccountsService>(out _));
    }

    public static async Task SignOutAsync()
    {
        if (State.AuthInfo.State == AuthState.LoggedIn)
        {
            await Get<ILoginService>().LogOut();
        }

        await Until(() => !LoginScope.TryGet<IAccountsService>(out _));
    }

    /// <summary>Waits for the condition, running the UI thread's jobs meanwhile.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition was not met in time.");
            }

            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }

        Dispatcher.UIThread.RunJobs();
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

    private sealed class AnalyticsOverride : IDependencyOverrides
    {
        public IReadOnlyList<ServiceDescriptor> Replacements { get; } =
        [
            ServiceDescriptor.Singleton<IAnalyticsService>(
                new AnalyticsService(new AnalyticsParametersBuilder("5.0.0", "Linux", "LanneTec", false), new DiscardingAnalyticsQueue())),
        ];
    }

    private sealed class DiscardingAnalyticsQueue : IAnalyticsEventQueue
    {
        public Task EnqueueAndFlushIfFullAsync(AnalyticsData data) => Task.CompletedTask;

        public Task SendImmediatelyAsync(AnalyticsBatch batch, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task FinalizeAsync() => Task.CompletedTask;
    }
}

[CollectionDefinition(Name)]
public sealed class PresentationCollection : ICollectionFixture<PresentationFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "Presentation";
}
