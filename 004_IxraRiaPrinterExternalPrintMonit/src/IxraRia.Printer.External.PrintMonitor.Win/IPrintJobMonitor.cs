/*
 * Print job listener that StartListen and StopListen switch on and off, raising PrintJobStarted
 * and PrintJobCompleted with PrintJobEventArgs to subscribers.
 */
namespace IxraRia.Printer.External.PrintMonitor.Win;

public interface IPrintJobMonitor
{
    void StartListen();
    void StopListen();
    event EventHandler<PrintJobEventArgs> PrintJobStarted;
    event EventHandler<PrintJobEventArgs> PrintJobCompleted;
}
