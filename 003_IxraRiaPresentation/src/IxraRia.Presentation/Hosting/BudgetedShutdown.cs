using IxraRia.Application.Interfaces;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;

namespace IxraRia.Presentation.Hosting;

// Runs the shutdown stages with a hard time budget.
public static class BudgetedShutdown
{
    // Returns true when all stages ran to completion, false when the budget ran
    // out or a stage faulted. Remaining work is abandoned in both cases -- callers
    // must not depend on completion.
    public static bool Run(IGracefulShutdown gracefulShutdown, TimeSpan budget, ILogger logger)
    {
        using var cts = new CancellationTokenSource(budget);
        try
        {
            // WaitAsync bounds the wait even if a stage ignores the token; an abandoned stage may
            // keep running.
            gracefulShutdown.ShutdownAsync(cts.Token)
                .WaitAsync(cts.Token)
                .RunSync();
            return true;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only our own budget lands here; a cancellation from elsewhere is logged as a
            // failure.
            logger.Warn("Shutdown stages did not finish within their budget; exiting with whatever was saved",
                budget);
            return false;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Shutdown stages failed; exiting with whatever was saved");
            return false;
        }
    }
}
