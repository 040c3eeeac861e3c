/*
 * Pairs a pump result with the number of bytes fetched.
 */
namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

public readonly record struct HydrationPumpOutcome(HydrationPumpResult Result, int BytesFetched);
