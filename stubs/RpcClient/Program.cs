// Stand-in for the external test driver (the UI/E2E harness) that drives the program through its in-app RPC
// server (017_External): a short example client. It reads the server's port from <app folder>/rpc-server-info,
// where the program publishes it, and runs one pass of calls, printing each answer:
// application GetState and GetInitializationState, Login, GetLoadedCountryCodes, drive GetState, GetSyncStatus, Unmount,
// Mount, PauseSync and ResumeSync,
// GetPrinterHealthStatus, FindElement and GetRenderedText (only served when the program runs with
// /EnableTestingMode=true), then Quit, and waits until the program has gone.
using Grpc.Core;
using Grpc.Net.Client;
using IxraRia.External.RpcServer.Generated;

namespace IxraRia.RpcClient;

public static class Program
{
    private const string Usage =
        """
        IxraRia.RpcClient [options]
          --port <n>             the RPC server's port (default: read from <app folder>/rpc-server-info)
          --profile <dir>        the program's app folder, as given to it by /Profile:<dir>
                                 (default: <ApplicationData>/IxraRia, e.g. ~/.config/IxraRia)
          --user <e-mail>        sign-in user (default: anna@harbor.example, of the stand-in server's seed)
          --password <password>  sign-in password (default: Harbor-2024!)
          --totp <code>          authenticator-app code, for a user with 2FA
          --firm <name>          firm name, for a user in several firms
          --automation-id <id>   element found and read in testing mode (default: driveStateText, on the Home page)
          --window-id <id>       window of that element (default: the active or main window)
        """;

    public static async Task<int> Main(string[] args)
    {
        Options options;
        try
        {
            options = Options.Parse(args);
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var port = options.Port ?? await ReadPortAsync(options.InfoFile);
        Console.WriteLine($"RPC server port: {port}");

        using var channel = GrpcChannel.ForAddress($"http://127.0.0.1:{port}");
        var application = new ApplicationService.ApplicationServiceClient(channel);
        var drive = new DriveApplicationService.DriveApplicationServiceClient(channel);
        var printer = new PrinterApplicationService.PrinterApplicationServiceClient(channel);
        var ui = new UiAutomationService.UiAutomationServiceClient(channel);

        var failures = 0;

        async Task<T?> Call<T>(string name, Func<Task<T>> call) where T : class
        {
            try
            {
                var answer = await call();
                Console.WriteLine($"{name}: {answer}");
                return answer;
            }
            catch (RpcException e)
            {
                failures++;
                Console.WriteLine($"{name}: failed, {e.StatusCode}: {e.Status.Detail}");
                return null;
            }
        }

        await Call("Application.GetState", () => application.GetStateAsync(new ApplicationStateRequest()).ResponseAsync);

        // The server starts before the program's last start-up steps: wait until the program says it is initialized.
        var initialized = await Poll(TimeSpan.FromSeconds(60), () =>
            Call("Application.GetInitializationState", () => application.GetInitializationStateAsync(new InitializationStateRequest()).ResponseAsync),
            state => state?.IsInitialized == true);
        if (!initialized)
        {
            Console.WriteLine("The program did not finish initializing in time.");
            failures++;
        }

        var login = new LoginRequest { UserName = options.User, Password = options.Password, TotpCode = options.Totp ?? string.Empty };
        if (options.Firm != null)
        {
            login.FirmName = options.Firm;
        }

        var loggedIn = await Call("Application.Login", () => application.LoginAsync(login).ResponseAsync);
        if (loggedIn?.Result != true)
        {
            failures++;
        }

        await Call("Application.GetState", () => application.GetStateAsync(new ApplicationStateRequest()).ResponseAsync);
        await Call("Application.GetLoadedCountryCodes", () => application.GetLoadedCountryCodesAsync(new LoadedCountryCodesRequest()).ResponseAsync);
        await Call("Drive.GetState", () => drive.GetStateAsync(new EmptyMessage()).ResponseAsync);
        await Call("Drive.GetSyncStatus", () => drive.GetSyncStatusAsync(new EmptyMessage()).ResponseAsync);
        await Call("Drive.Unmount", () => drive.UnmountAsync(new EmptyMessage()).ResponseAsync);
        await Call("Drive.GetState", () => drive.GetStateAsync(new EmptyMessage()).ResponseAsync);
        await Call("Drive.Mount", () => drive.MountAsync(new EmptyMessage()).ResponseAsync);
        await Call("Drive.GetState", () => drive.GetStateAsync(new EmptyMessage()).ResponseAsync);
        await Call("Drive.PauseSync", () => drive.PauseSyncAsync(new EmptyMessage()).ResponseAsync);
        await Call("Drive.GetSyncStatus", () => drive.GetSyncStatusAsync(new EmptyMessage()).ResponseAsync);
        await Call("Drive.ResumeSync", () => drive.ResumeSyncAsync(new EmptyMessage()).ResponseAsync);
        await Call("Drive.GetSyncStatus", () => drive.GetSyncStatusAsync(new EmptyMessage()).ResponseAsync);
        await Call("Printer.GetPrinterHealthStatus", () => printer.GetPrinterHealthStatusAsync(new GetPrinterHealthStatusRequest()).ResponseAsync);

        await RunUiAutomationAsync(ui, options, () => failures++);

        await Call("Application.Quit", () => application.QuitAsync(new QuitRequest()).ResponseAsync);

        // The program stops its RPC server when it shuts down: wait until the port no longer answers.
        var gone = await Poll(TimeSpan.FromSeconds(60), async () =>
        {
            try
            {
                await application.GetStateAsync(new ApplicationStateRequest(), deadline: DateTime.UtcNow.AddSeconds(2));
                return false;
            }
            catch (RpcException)
            {
                return true;
            }
        }, isGone => isGone);
        Console.WriteLine(gone ? "The program has quit (its RPC server is gone)." : "The program is still answering after Quit.");
        if (!gone)
        {
            failures++;
        }

        Console.WriteLine(failures == 0 ? "All calls answered." : $"{failures} call(s) failed.");
        return failures == 0 ? 0 : 1;
    }

    private static async Task RunUiAutomationAsync(UiAutomationService.UiAutomationServiceClient ui, Options options, Action failed)
    {
        var element = new FindElementRequest { AutomationId = options.AutomationId, WindowId = options.WindowId ?? string.Empty };
        FindElementResponse? found = null;
        try
        {
            // The page that holds the element may still be on its way after the sign-in.
            await Poll(TimeSpan.FromSeconds(20), async () =>
            {
                found = await ui.FindElementAsync(element);
                return found;
            }, answer => answer.Result == UiActionResult.Ok);
            Console.WriteLine($"UiAutomation.FindElement({options.AutomationId}): {found}");

            var text = await ui.GetRenderedTextAsync(new ElementRequest { AutomationId = options.AutomationId, WindowId = element.WindowId });
            Console.WriteLine($"UiAutomation.GetRenderedText({options.AutomationId}): {text}");
            if (found?.Result != UiActionResult.Ok || text.Result != UiActionResult.Ok)
            {
                failed();
            }
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.Unimplemented)
        {
            Console.WriteLine("UiAutomation: not served; start the program with /EnableTestingMode=true for it.");
            failed();
        }
        catch (RpcException e)
        {
            Console.WriteLine($"UiAutomation: failed, {e.StatusCode}: {e.Status.Detail}");
            failed();
        }
    }

    private static async Task<bool> Poll<T>(TimeSpan timeout, Func<Task<T>> call, Func<T, bool> done)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (done(await call()))
            {
                return true;
            }

            if (DateTime.UtcNow > deadline)
            {
                return false;
            }

            await Task.Delay(500);
        }
    }

    /// <summary>The program writes the port as plain text into the file once its server listens; waits for it.</summary>
    private static async Task<int> ReadPortAsync(string infoFile)
    {
        Console.WriteLine($"Reading the port from {infoFile}");
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                if (int.TryParse(File.ReadAllText(infoFile).Trim(), out var port))
                {
                    return port;
                }
            }
            catch (IOException)
            {
                // Not there yet (or being moved into place).
            }

            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"No port in {infoFile}: is the program running with that app folder?");
            }

            await Task.Delay(500);
        }
    }

    private sealed record Options(
        int? Port, string InfoFile, string User, string Password, string? Totp, string? Firm, string AutomationId, string? WindowId)
    {
        public static Options Parse(string[] args)
        {
            var values = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--") || i + 1 >= args.Length)
                {
                    throw new ArgumentException($"Bad option '{args[i]}'.");
                }

                values[args[i][2..]] = args[i + 1];
            }

            var known = new[] { "port", "profile", "user", "password", "totp", "firm", "automation-id", "window-id" };
            if (values.Keys.FirstOrDefault(key => !known.Contains(key)) is { } unknown)
            {
                throw new ArgumentException($"Unknown option '--{unknown}'.");
            }

            var appFolder = values.GetValueOrDefault("profile")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxraRia");

            return new Options(
                values.TryGetValue("port", out var port) ? int.Parse(port) : null,
                Path.Combine(Path.GetFullPath(appFolder), "rpc-server-info"),
                values.GetValueOrDefault("user", "anna@harbor.example"),
                values.GetValueOrDefault("password", "Harbor-2024!"),
                values.GetValueOrDefault("totp"),
                values.GetValueOrDefault("firm"),
                values.GetValueOrDefault("automation-id", "driveStateText"),
                values.GetValueOrDefault("window-id"));
        }
    }
}
