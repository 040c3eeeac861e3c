/*
 * Defines a cache of IHasId entities addressed by a long id, with Save and SaveDeferred shared
 * through ICacheBase.
 */
using IxraRia.Core.Domain.Entities.Base;

namespace IxraRia.DataAccess.Interfaces;

public interface ICacheBase
{
    void SaveDeferred();
    void Save();
}

public interface ICache<TEntity> : ICacheBase where TEntity : IHasId
{
    event Action<TEntity[]> ItemsAddedOrUpdated;
    TEntity Get(long id);
    IEnumerable<TEntity> GetAll();

    /// <summary>
    /// AddOrUpdate and Remove take params arrays, so a call may pass one item, many items or none.
    /// </summary>
    void AddOrUpdate(params TEntity[] entities);

    void Remove(params long[] ids);

    void Clear();
}
