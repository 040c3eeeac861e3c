using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Comparers;

public static class BillComparer
{
    /// <summary>
    /// Equality that ignores order, comparing only Id, Amount, PaidAmount, UnpaidAmount and IsPaid;
    /// other Bill members are ignored. Example: bills with Id 2 and Id 1 equal the same two listed
    /// as Id 1 and Id 2.
    /// </summary>
    public static bool AreEqual(List<Bill>? bills1, List<Bill>? bills2)
    {
        // If both are null, they're equal
        if (bills1 == null && bills2 == null) return true;

        // If one is null and the other isn't, they're not equal
        if (bills1 == null || bills2 == null) return false;

        // If counts differ, they're not equal
        if (bills1.Count != bills2.Count) return false;

        // Sort by Id to ensure consistent comparison for same set of bills in different order
        var sortedBills1 = bills1.OrderBy(b => b.Id).ToList();
        var sortedBills2 = bills2.OrderBy(b => b.Id).ToList();

        // Counts already match, so index i is valid in both sorted lists.
        for (var i = 0; i < sortedBills1.Count; i++)
        {
            // Compare Id, Amount, PaidAmount, UnpaidAmount and IsPaid
            if (sortedBills1[i].Id != sortedBills2[i].Id ||
                sortedBills1[i].Amount != sortedBills2[i].Amount ||
                sortedBills1[i].PaidAmount != sortedBills2[i].PaidAmount ||
                sortedBills1[i].UnpaidAmount != sortedBills2[i].UnpaidAmount ||
                sortedBills1[i].IsPaid != sortedBills2[i].IsPaid
               )
                return false;
        }

        return true;
    }
}
