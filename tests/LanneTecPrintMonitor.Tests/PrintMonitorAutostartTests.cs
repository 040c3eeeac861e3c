using IxraRia.Printer.External.PrintMonitor.Win;

namespace LanneTecPrintMonitor.Tests;

public class PrintMonitorAutostartTests
{
    private const string ExePath = "/opt/LanneTec/LanneTecPrintMonitor.exe";

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void The_monitor_registers_itself_for_the_user_unless_an_autostart_is_there(
        bool machineWide, bool forUser, bool expectRegistered)
    {
        var registry = new Registry(machineWide, forUser);

        new PrintMonitorAutostart(registry).EnsureRegistered(ExePath);

        Assert.Equal(expectRegistered ? [("LanneTecPrintMonitor", $"\"{ExePath}\"")] : [], registry.Written);
    }

    private sealed class Registry(bool machineWide, bool forUser) : IAutostartRegistry
    {
        public List<(string Name, string Command)> Written { get; } = [];

        public bool IsRegisteredMachineWide(string valueName) => machineWide;

        public bool IsRegisteredForCurrentUser(string valueName) => forUser;

        public bool TryRegisterForCurrentUser(string valueName, string command)
        {
            Written.Add((valueName, command));
            return true;
        }
    }
}
