/*
 * Carries a bill's amounts and paid state; all members except Status must be set when the object
 * is created.
 */
namespace IxraRia.Core.Domain.ValueObjects;

public class Bill
{
    public required long Id { get; set; }

    public required decimal Amount { get; set; }

    public required decimal PaidAmount { get; set; }

    public required decimal UnpaidAmount { get; set; }

    public required bool IsPaid { get; set; }

    /// <summary>
    /// Optional and nullable, unlike the required members above.
    /// </summary>
    public string? Status { get; set; }
}
