// Stand-in for the service's server: command-line start.
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--data <seed.json>] [--state <folder>]
using IxraRia.StandInServer;

var config = new ConfigurationBuilder().AddCommandLine(args).Build();
var dataFile = config["data"] ?? StandInServer.DefaultDataFile;
var stateDir = config["state"] ?? Path.Combine(Path.GetTempPath(), "ixraria-stand-in");
var (app, _) = StandInServer.Build(args, dataFile, stateDir);
await app.RunAsync();
