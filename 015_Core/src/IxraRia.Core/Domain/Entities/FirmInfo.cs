/*
 * Read-only firm id and name captured from the primary constructor.
 */
namespace IxraRia.Core.Domain.Entities;

public class FirmInfo(long id, string name)
{
    public long Id { get; } = id;

    public string Name { get; } = name;
}
