/*
 * Reports whether a document's tax return has reached a state that counts as delivered to the
 * client.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Core.Domain.Specifications.DocumentActions;

public static class TaxReturnDeliveryAvailability
{
    /// <summary>
    /// The default comparer is case-sensitive, so states must match these spellings exactly.
    /// </summary>
    private static readonly HashSet<string> DeliveredStates = new() { "sent_to_client", "approved" };

    public static bool IsDeliveredToClient(Document? document)
    {
        var taxReturn = document?.TaxReturn;
        // A null document or a missing tax return gives false.
        return taxReturn != null && DeliveredStates.Contains(taxReturn.PreparationState);
    }
}
