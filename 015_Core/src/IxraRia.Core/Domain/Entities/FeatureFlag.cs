/*
 * Named on/off switch whose name and state are fixed once constructed.
 */
namespace IxraRia.Core.Domain.Entities;

public class FeatureFlag
{
    public required string Name { get; init; }
    public required bool IsEnabled { get; init; }
}
