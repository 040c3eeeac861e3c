/*
 * Serialized wrapper that pairs the cached collection with the scheme version checked on load.
 */
namespace IxraRia.DataAccess.Caches;

public record CachedEntities<TEntityCollection>(int Version)
{
    public TEntityCollection? Entities { get; set; }
}
