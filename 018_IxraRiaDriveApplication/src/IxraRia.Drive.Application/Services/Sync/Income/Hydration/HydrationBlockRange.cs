/*
 * An inclusive block span with a priority; blocks 3..5 give a BlockCount of 3.
 */
namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

public readonly record struct HydrationBlockRange(int FirstBlock, int LastBlock, HydrationPriority Priority)
{
    public int BlockCount => LastBlock - FirstBlock + 1;
}
