using Newtonsoft.Json.Linq;

namespace IxraRia.TestSupport;

/// <summary>
/// The stand-in server (stubs/Server) on a free 127.0.0.1 port, its state in a test folder that is removed at the end,
/// and its admin calls (/_stand-in/).
/// </summary>
public abstract class StandInServerFixture(string name) : IAsyncLifetime
{
    public const string Email = "anna@harbor.example";
    public const string Password = "Harbor-2024!";

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), $"ixraria-{name}-tests-" + Guid.NewGuid().ToString("N"));

    public StandInServer.StandInServer Server { get; private set; } = null!;

    public HttpClient Http { get; } = new();

    public virtual async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        Server = await StandInServer.StandInServer.StartAsync("http://127.0.0.1:0", StandInServer.StandInServer.DefaultDataFile,
            Path.Combine(Folder, "server"));
    }

    public virtual async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Http.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    public Uri Admin(string pathAndQuery) => new(Server.BaseUri, "_stand-in/" + pathAndQuery);

    public async Task PostAdmin(string pathAndQuery) =>
        (await Http.PostAsync(Admin(pathAndQuery), null)).EnsureSuccessStatusCode();

    /// <summary>The code of the type (sms, email, ...) that the stand-in last sent to the user.</summary>
    public async Task<string> CodeOf(string email, string type)
    {
        var codes = JObject.Parse(await Http.GetStringAsync(Admin($"codes?email={Uri.EscapeDataString(email)}")));
        return (string)codes[type]!;
    }

    /// <summary>A file in the test folder with the given content.</summary>
    public string File(string name, string content)
    {
        var path = Path.Combine(Folder, "files", Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }
}
