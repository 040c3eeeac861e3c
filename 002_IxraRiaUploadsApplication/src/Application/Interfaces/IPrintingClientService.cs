namespace IxraRia.Uploads.Application.Interfaces;

public interface IPrintMonitorManager
{
    void EnsureStarted();
}

public interface IPrintingClientService
{
    void RunPrinter();

    void StopPrinter();
}
