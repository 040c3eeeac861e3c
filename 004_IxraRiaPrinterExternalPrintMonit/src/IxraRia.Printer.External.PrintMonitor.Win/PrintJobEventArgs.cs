/*
 * Carries the full path of the JSON marker file behind a print job event.
 */
namespace IxraRia.Printer.External.PrintMonitor.Win
{
    public class PrintJobEventArgs
    {
        public PrintJobEventArgs(string jobFilePath)
        {
            JobFilePath = jobFilePath;
        }

        public string JobFilePath { get; }
    }
}
