namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

public static class HydrationPartitionRouter
{
    // A given placeholder always maps to the same partition.
    public static int PartitionFor(Guid localId, int partitionCount)
    {
        if (partitionCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(partitionCount));

        // The uint casts keep a negative hash from giving a negative index; a hash of -7 with 4
        // partitions maps to 1.
        return (int)((uint)localId.GetHashCode() % (uint)partitionCount);
    }
}
