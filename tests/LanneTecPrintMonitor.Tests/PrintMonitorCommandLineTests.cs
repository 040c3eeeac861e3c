using IxraRia.Printer.External.PrintMonitor.Win;

namespace LanneTecPrintMonitor.Tests;

public class PrintMonitorCommandLineTests
{
    [Theory]
    [InlineData(new[] { "/RegisterAutoRun" }, true, new string[0])]
    [InlineData(new[] { "RegisterAutoRun=false" }, false, new string[0])]
    [InlineData(new[] { "-registerautorun:yes", "--", "--Minimized=true", "/Profile:x" }, true, new[] { "--Minimized=true", "/Profile:x" })]
    [InlineData(new[] { "--", "/RegisterAutoRun" }, false, new[] { "/RegisterAutoRun" })]
    [InlineData(new[] { "/Other", "--" }, false, new string[0])]
    public void The_command_line_sets_autorun_and_hands_the_rest_after_the_separator_to_the_app(
        string[] args, bool registerAutoRun, string[] appArguments)
    {
        var options = PrintMonitorCommandLine.Parse(args);

        Assert.Equal(registerAutoRun, options.RegisterAutoRun);
        Assert.Equal(appArguments, options.AppArguments);
    }
}
