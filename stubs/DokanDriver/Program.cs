// Stand-in for the Dokan driver (dokan2), which cannot be had here: a short example that plays the driver's part
// against the drive of the Windows head (010). It builds the services as the program builds them (the configuration,
// application, uploads and drive configs, then WinDriveDependencyConfig), signs in to the server (the stand-in,
// stubs/Server), lets the drive service try its mount (on Linux it reports the Dokan driver missing), and then makes
// the callbacks a mounted volume gets (Driver.cs): Mounted, find files, create file, read, write, cleanup, move, delete
// file and directory, file information. After each step it checks what the server holds.
// Only the Windows-only code is gone around (see Driver.cs): WinFileSystem's construction (WindowsIdentity) and its
// requestor SID check. Paths are handed as the drive's tree spells them: rooted, with the platform's separator, which is
// the '\' that Dokan hands on Windows.
using System.Text;
using DokanNet;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application;
using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using IxraRia.Configuration.Instance;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using IxraRia.Drive.Application;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Win.Application;
using IxraRia.Printer.External.Win;
using IxraRia.Uploads.Application;
using FileAccess = DokanNet.FileAccess;

namespace IxraRia.DokanDriver;

public static class Program
{
    private const string Usage =
        """
        IxraRia.DokanDriver [options]
          --server <url>         the stand-in server (default: http://127.0.0.1:5080)
          --user <e-mail>        sign-in user (default: anna@harbor.example, of the stand-in server's seed)
          --password <password>  sign-in password (default: Harbor-2024!)
          --account <name>       the account whose folders are used (default: Alder Holdings LLC)
          --profile <dir>        the program's profile folder (default: a new folder under the temp folder)
        """;

    private static readonly char S = Path.DirectorySeparatorChar;
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    private static int _failures;

    public static async Task<int> Main(string[] args)
    {
        var options = ParseOptions(args);
        if (options is null)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var server = new Uri(options.GetValueOrDefault("server", "http://127.0.0.1:5080").TrimEnd('/') + "/");
        var user = options.GetValueOrDefault("user", "anna@harbor.example");
        var password = options.GetValueOrDefault("password", "Harbor-2024!");
        var accountName = options.GetValueOrDefault("account", "Alder Holdings LLC");
        var profile = options.GetValueOrDefault("profile",
            Path.Combine(Path.GetTempPath(), "ixraria-dokan-driver-" + Guid.NewGuid().ToString("N")[..8]));
        var serverUrl = server.ToString().TrimEnd('/');

        string[] programArgs =
        [
            "/EnableMultiInstance:true", $"/ApplicationInstanceId:{Guid.NewGuid()}", $"/Profile:{profile}",
            $"/BaseApplicationUrl:{serverUrl}", $"/BaseAuthUrl:{serverUrl}", $"/BaseCableUrl:{serverUrl}",
        ];

        ApplicationInstanceContext.Initialize(ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(programArgs));
        LogManager.Configure(ApplicationContext.AppData.LogFolder, new LogOptions());
        Console.WriteLine($"Profile: {profile} (log: {ApplicationContext.AppData.LogFolder})");

        ServiceContainer.AddConfig(new ConfigurationDependencyConfig(programArgs));
        ServiceContainer.AddConfig(new ApplicationDependencyConfig());
        ServiceContainer.AddConfig(new UploadsDependencyConfig());
        ServiceContainer.AddConfig(new DriveApplicationDependencyConfig());
        ServiceContainer.AddConfig(new WindowsPrinterConfig());
        ServiceContainer.AddConfig(new WinDriveDependencyConfig());
        foreach (var descriptor in new StandInOverrides(server).Replacements)
            ServiceContainer.Replace(descriptor);
        ServiceContainer.Build();

        var initializer = ServiceContainer.Get<IApplicationInitializer>();
        await initializer.Start(CancellationToken.None);
        if (initializer.State.Error is { } initError)
        {
            Console.Error.WriteLine($"The application did not start: {initError}");
            return 1;
        }

        Console.WriteLine($"Signing in as {user} at {serverUrl} ..");
        if (!await ServiceContainer.Get<ILoginService>().LogIn(new LoginArgs(user, password, 3600, null!)))
        {
            Console.Error.WriteLine("Sign-in failed.");
            return 1;
        }

        // The application opens the login scope when the sign-in completes (AppStateOrchestrator).
        await Until(() => Task.FromResult(LoginScope.TryGet<IAccountsService>(out _)));

        try
        {
            await RunAsync(accountName);
        }
        finally
        {
            await ServiceContainer.Get<IGracefulShutdown>().ShutdownAsync();
        }

        Console.WriteLine(_failures == 0 ? "All steps done." : $"{_failures} step(s) failed.");
        return _failures == 0 ? 0 : 1;
    }

    private static async Task RunAsync(string accountName)
    {
        // The drive service of the Windows head: its mount goes to the Dokan driver, which is not here.
        LoginScope.TryGet<IDriveService>(out var driveService);
        await driveService!.MountAsync();
        Console.WriteLine($"Drive service mount: {driveService.DriveState} (mounted: {driveService.IsMounted})");

        var driver = new Driver();
        var root = S.ToString();
        Step("Mounted", driver.Mounted("T:", new DriverFileInfo { IsDirectory = true }));

        // Accounts as folders.
        IList<FileInformation> top = [];
        var accounts = (await Scoped<IAccountsService>().GetAccounts()).ToList();
        await Until(() =>
        {
            driver.FindFiles(root, out top, new DriverFileInfo { IsDirectory = true });
            return Task.FromResult(top.Count >= accounts.Count);
        });
        Step("FindFiles " + root, DokanResult.Success, $"{top.Count} folders: {string.Join(", ", top.Take(5).Select(f => f.FileName))} ..");
        var accountFolders = accounts.Select(a => a.FullName.ReplaceForbiddenChars('_')).Order().ToList();
        Check(top.All(f => f.Attributes.HasFlag(FileAttributes.Directory)) &&
              top.Select(f => f.FileName).Order().SequenceEqual(accountFolders),
            $"the root lists the {accounts.Count} accounts of the server as folders");

        var account = accounts.Single(a => a.FullName == accountName);
        var accountPath = root + accountName.ReplaceForbiddenChars('_');
        var sharedPath = accountPath + S + "Shared with client";

        var directories = Scoped<IDirectoryClient>();
        var documents = Scoped<IDocumentClient>();
        var serverRoot = await directories.GetRoot(account.Id);
        var serverShared = (await directories.GetDirectories(account.Id, serverRoot.Id, true)).Single(d => d.Name == "Shared with client");

        // A folder's documents.
        driver.FindFiles(accountPath, out var accountChildren, new DriverFileInfo { IsDirectory = true });
        Step("FindFiles " + accountPath, DokanResult.Success, string.Join(", ", accountChildren.Select(f => f.FileName)));
        Step("FindFiles " + sharedPath, driver.FindFiles(sharedPath, out var sharedChildren, new DriverFileInfo { IsDirectory = true }),
            string.Join(", ", sharedChildren.Select(f => f.FileName)));
        var serverDocuments = await documents.GetDocuments(account.Id, serverShared.Id, true);
        Check(serverDocuments.All(d => sharedChildren.Any(f => f.FileName == d.Name && f.Length == d.Size)),
            $"'{sharedPath}' lists the server's {serverDocuments.Count} documents with their sizes");

        // Read a document.
        var letter = serverDocuments.OrderBy(d => d.Id).First();
        var letterPath = sharedPath + S + letter.Name;
        var read = ReadAll(driver, letterPath);
        var serverBytes = await DownloadAsync(account.Id, letter.Id);
        Check(read.SequenceEqual(serverBytes), $"'{letter.Name}' reads {read.Length} bytes, the server's bytes");

        // Create a folder and a file with content.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var folderPath = sharedPath + S + $"Dokan example {stamp}";
        var folderInfo = new DriverFileInfo { IsDirectory = true };
        Step("CreateFile (new folder) " + folderPath, driver.CreateFile(folderPath, FileAccess.GenericRead, FileShare.ReadWrite,
            FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, folderInfo));
        driver.Cleanup(folderPath, folderInfo);
        driver.CloseFile(folderPath, folderInfo);
        var serverFolder = await UntilFound(() => FindDirectoryAsync(account.Id, serverShared.Id, Path.GetFileName(folderPath)));
        Check(serverFolder != null, $"the server has the folder '{Path.GetFileName(folderPath)}'");

        var content = Encoding.UTF8.GetBytes($"Written through the drive by the Dokan driver stand-in at {DateTime.Now:O}.\n");
        var filePath = folderPath + S + "Notes.txt";
        WriteNew(driver, filePath, content);
        var serverFile = await UntilFound(() => FindDocumentAsync(account.Id, serverFolder!.Id, "Notes.txt"));
        Check(serverFile != null && (await DownloadAsync(account.Id, serverFile.Id)).SequenceEqual(content),
            $"the server has 'Notes.txt' in the new folder, with the {content.Length} bytes written");
        Step("GetFileInformation " + filePath, driver.GetFileInformation(filePath, out var fileInformation, new DriverFileInfo()),
            $"{fileInformation.FileName}, {fileInformation.Length} bytes, {fileInformation.Attributes}");

        // Rename the file and the folder, move both into a second folder, delete them.
        var renamedFilePath = folderPath + S + "Notes renamed.txt";
        Move(driver, filePath, renamedFilePath, isDirectory: false);
        Check(await UntilTrue(async () => (await FindDocumentAsync(account.Id, serverFolder!.Id, "Notes renamed.txt")) != null),
            "the server's document is renamed 'Notes renamed.txt'");

        var renamedFolderPath = folderPath + " renamed";
        Move(driver, folderPath, renamedFolderPath, isDirectory: true);
        Check(await UntilTrue(async () => (await FindDirectoryAsync(account.Id, serverShared.Id, Path.GetFileName(renamedFolderPath)))?.Id == serverFolder!.Id),
            $"the server's folder is renamed '{Path.GetFileName(renamedFolderPath)}'");

        var targetPath = sharedPath + S + $"Dokan example {stamp} target";
        var targetInfo = new DriverFileInfo { IsDirectory = true };
        Step("CreateFile (new folder) " + targetPath, driver.CreateFile(targetPath, FileAccess.GenericRead, FileShare.ReadWrite,
            FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, targetInfo));
        driver.CloseFile(targetPath, targetInfo);
        var serverTarget = await UntilFound(() => FindDirectoryAsync(account.Id, serverShared.Id, Path.GetFileName(targetPath)));
        Check(serverTarget != null, $"the server has the folder '{Path.GetFileName(targetPath)}'");

        var movedFilePath = targetPath + S + "Notes renamed.txt";
        Move(driver, renamedFolderPath + S + "Notes renamed.txt", movedFilePath, isDirectory: false);
        Check(await UntilTrue(async () => (await FindDocumentAsync(account.Id, serverTarget!.Id, "Notes renamed.txt"))?.Id == serverFile!.Id),
            $"the server's document is moved into '{Path.GetFileName(targetPath)}'");

        var movedFolderPath = targetPath + S + Path.GetFileName(renamedFolderPath);
        Move(driver, renamedFolderPath, movedFolderPath, isDirectory: true);
        Check(await UntilTrue(async () => (await FindDirectoryAsync(account.Id, serverTarget!.Id, Path.GetFileName(renamedFolderPath)))?.Id == serverFolder!.Id),
            $"the server's folder is moved into '{Path.GetFileName(targetPath)}'");

        Delete(driver, movedFilePath, isDirectory: false);
        Check(await UntilTrue(async () => (await FindDocumentAsync(account.Id, serverTarget!.Id, "Notes renamed.txt")) == null),
            "the server's document is deleted");

        Delete(driver, movedFolderPath, isDirectory: true);
        Check(await UntilTrue(async () => (await FindDirectoryAsync(account.Id, serverTarget!.Id, Path.GetFileName(renamedFolderPath))) == null),
            "the server's folder is deleted");

        Delete(driver, targetPath, isDirectory: true);
        Check(await UntilTrue(async () => (await FindDirectoryAsync(account.Id, serverShared.Id, Path.GetFileName(targetPath))) == null),
            "the server's second folder is deleted");

        Step("Unmounted", driver.Unmounted(new DriverFileInfo()));
    }

    /// <summary>Open, file information, reads until the end, cleanup, close: what a copy out of the drive makes.</summary>
    private static byte[] ReadAll(Driver driver, string path)
    {
        var info = new DriverFileInfo();
        Step("CreateFile (open) " + path, driver.CreateFile(path, FileAccess.GenericRead, FileShare.Read, FileMode.Open,
            FileOptions.None, FileAttributes.Normal, info));
        Step("GetFileInformation " + path, driver.GetFileInformation(path, out var fileInformation, info), $"{fileInformation.Length} bytes");

        using var content = new MemoryStream();
        var buffer = new byte[4096];
        NtStatus status;
        int bytesRead;
        while ((status = driver.ReadFile(path, buffer, out bytesRead, content.Length, info)) == DokanResult.Success && bytesRead > 0)
            content.Write(buffer, 0, bytesRead);
        Step("ReadFile " + path, status, $"{content.Length} bytes");

        driver.Cleanup(path, info);
        driver.CloseFile(path, info);
        return content.ToArray();
    }

    /// <summary>Create, write, cleanup (which seals the content and sends it), close: what a copy into the drive makes.</summary>
    private static void WriteNew(Driver driver, string path, byte[] content)
    {
        var info = new DriverFileInfo();
        Step("CreateFile (new file) " + path, driver.CreateFile(path, FileAccess.GenericRead | FileAccess.GenericWrite, FileShare.None,
            FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info));
        Step("WriteFile " + path, driver.WriteFile(path, content, out var bytesWritten, 0, info), $"{bytesWritten} bytes");
        driver.Cleanup(path, info);
        driver.CloseFile(path, info);
    }

    /// <summary>Open for delete, move, cleanup, close: what a rename or a move in Explorer makes.</summary>
    private static void Move(Driver driver, string oldPath, string newPath, bool isDirectory)
    {
        var info = new DriverFileInfo { IsDirectory = isDirectory };
        Step("CreateFile (open) " + oldPath, driver.CreateFile(oldPath, FileAccess.Delete, FileShare.ReadWrite | FileShare.Delete,
            FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
        Step($"MoveFile {oldPath} -> {newPath}", driver.MoveFile(oldPath, newPath, false, info));
        driver.Cleanup(newPath, info);
        driver.CloseFile(newPath, info);
    }

    /// <summary>Open for delete, the delete check, cleanup with the delete pending, close: what a delete in Explorer makes.</summary>
    private static void Delete(Driver driver, string path, bool isDirectory)
    {
        var info = new DriverFileInfo { IsDirectory = isDirectory };
        Step("CreateFile (open) " + path, driver.CreateFile(path, FileAccess.Delete, FileShare.ReadWrite | FileShare.Delete,
            FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
        Step((isDirectory ? "DeleteDirectory " : "DeleteFile ") + path,
            isDirectory ? driver.DeleteDirectory(path, info) : driver.DeleteFile(path, info));
        info.DeletePending = true;
        driver.Cleanup(path, info);
        driver.CloseFile(path, info);
    }

    private static async Task<IxraRia.Core.Domain.Entities.Directory?> FindDirectoryAsync(long accountId, long parentId, string name) =>
        (await Scoped<IDirectoryClient>().GetDirectories(accountId, parentId, true)).SingleOrDefault(d => d.Name == name);

    private static async Task<IxraRia.Core.Domain.Entities.Document?> FindDocumentAsync(long accountId, long parentId, string name) =>
        (await Scoped<IDocumentClient>().GetDocuments(accountId, parentId, true)).SingleOrDefault(d => d.Name == name);

    private static async Task<byte[]> DownloadAsync(long accountId, long documentId)
    {
        var file = Path.GetTempFileName();
        try
        {
            await Scoped<IDocumentClient>().Download(accountId, documentId, file, "Dokan driver stand-in check");
            return await File.ReadAllBytesAsync(file);
        }
        finally
        {
            File.Delete(file);
        }
    }

    private static T Scoped<T>() where T : class =>
        LoginScope.TryGet<T>(out var service) ? service : throw new InvalidOperationException($"No {typeof(T).Name} in the login scope.");

    private static void Step(string callback, NtStatus status, string? detail = null) =>
        Console.WriteLine($"  {callback}: {status}{(detail is null ? "" : " - " + detail)}");

    private static void Check(bool passed, string what)
    {
        if (!passed)
            _failures++;

        Console.WriteLine($"{(passed ? "ok    " : "FAILED")} {what}");
    }

    private static async Task<T?> UntilFound<T>(Func<Task<T?>> find) where T : class
    {
        T? found = null;
        await UntilTrue(async () => (found = await find()) != null);
        return found;
    }

    private static async Task<bool> UntilTrue(Func<Task<bool>> condition)
    {
        try
        {
            await Until(condition);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The server did not follow in time.");

            await Task.Delay(200);
        }
    }

    private static Dictionary<string, string>? ParseOptions(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--") || i + 1 >= args.Length)
                return null;

            options[args[i][2..]] = args[i + 1];
        }

        return options;
    }

    /// <summary>The Windows head's print pipeline (AddWinPrinter), which the uploads' printing client is built on.</summary>
    private sealed class WindowsPrinterConfig : IDependencyConfig
    {
        public IServiceCollection Dependencies
        {
            get
            {
                var dependencies = new ServiceCollection();
                dependencies.AddWinPrinter();
                return dependencies;
            }
        }
    }

    /// <summary>
    /// The program's override mechanism (IDependencyOverrides): the release feed and the remote configuration, whose
    /// addresses the code names, are read from the stand-in server as well.
    /// </summary>
    private sealed class StandInOverrides(Uri server) : IDependencyOverrides
    {
        public IReadOnlyList<ServiceDescriptor> Replacements { get; } =
        [
            ServiceDescriptor.Singleton<IUpdateConfigProvider>(new StandInUpdateConfigProvider(server)),
            ServiceDescriptor.Singleton(new AppRemoteConfigLocation(new Uri(server, "desktop/AppRemoteConfig_V1.json"), TimeSpan.FromDays(1))),
        ];
    }

    private sealed class StandInUpdateConfigProvider(Uri server) : IUpdateConfigProvider
    {
        public UpdateConfig GetConfig() => UpdateConfig.FromBaseUrl(new Uri(server, "desktop/win/").ToString(), "WinReleaseInfo_V1.json");
    }
}
