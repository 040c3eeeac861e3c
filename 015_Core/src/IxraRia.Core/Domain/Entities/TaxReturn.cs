/*
 * Tax return reference with a required id and preparation state text.
 */
namespace IxraRia.Core.Domain.Entities;

public class TaxReturn
{
    public required long Id { get; init; }
    public required string PreparationState { get; init; }
}
