// Stand-in of nopCommerce's entity repository over the data provider.
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Async;
using Nop.Core;
using Nop.Core.Caching;

namespace Nop.Data;

public interface IRepository<TEntity> where TEntity : BaseEntity
{
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);

    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);

    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

    Task DeleteAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);

    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);

    Task TruncateAsync(bool resetIdentity = false);
}

public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    protected readonly INopDataProvider _dataProvider;

    public EntityRepository(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public IQueryable<TEntity> Table => _dataProvider.GetTable<TEntity>();

    /// <summary>
    /// getCacheKey and includeDeleted are ignored here, whereas nopCommerce's repository reads
    /// through the static cache when a key is given and filters out soft-deleted entities when
    /// includeDeleted is false.
    /// </summary>
    public async Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true)
    {
        if (!id.HasValue || id.Value == 0)
            return null;
        return await AsyncExtensions.FirstOrDefaultAsync(Table, e => e.Id == id.Value);
    }

    public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        if (ids == null || ids.Count == 0)
            return new List<TEntity>();
        var found = await AsyncExtensions.ToListAsync(Table.Where(e => ids.Contains(e.Id)));
        return ids.Select(id => found.FirstOrDefault(e => e.Id == id)).Where(e => e != null).ToList();
    }

    public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null) =>
        await AsyncExtensions.ToListAsync(func != null ? func(Table) : Table);

    /// <summary>
    /// publishEvent is ignored in every insert, update and delete here, whereas nopCommerce's
    /// repository publishes the entity inserted, updated or deleted event when it is true.
    /// </summary>
    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _dataProvider.InsertEntityAsync(entity);
    }

    public async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entities);
        foreach (var entity in entities)
            await _dataProvider.InsertEntityAsync(entity);
    }

    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _dataProvider.UpdateEntityAsync(entity);
    }

    public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entities);
        if (entities.Count > 0)
            await _dataProvider.UpdateEntitiesAsync(entities);
    }

    /// <summary>
    /// Always deletes the row, whereas nopCommerce's repository only sets Deleted and updates the
    /// entity when it is ISoftDeletedEntity.
    /// </summary>
    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _dataProvider.DeleteEntityAsync(entity);
    }

    public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entities);
        await _dataProvider.BulkDeleteEntitiesAsync(entities);
    }

    public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate) => _dataProvider.BulkDeleteAsync(predicate);

    public Task TruncateAsync(bool resetIdentity = false) => _dataProvider.TruncateAsync<TEntity>(resetIdentity);
}
