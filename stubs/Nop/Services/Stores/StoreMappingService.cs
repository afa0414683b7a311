// Stand-in of nopCommerce's store mapping service (Nop.Services.Stores): only the members the plug-in calls.
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

/// <summary>Links of entities to the stores they are limited to.</summary>
public interface IStoreMappingService
{
    Task<int[]> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported;

    Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
}

public class StoreMappingService : IStoreMappingService
{
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public StoreMappingService(IRepository<StoreMapping> storeMappingRepository)
    {
        _storeMappingRepository = storeMappingRepository;
    }

    /// <summary>The ids of the stores the entity is linked to.</summary>
    public virtual async Task<int[]> GetStoresIdsWithAccessAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IStoreMappingSupported
    {
        ArgumentNullException.ThrowIfNull(entity);
        var entityName = entity.GetType().Name;
        return await _storeMappingRepository.Table
            .Where(sm => sm.EntityId == entity.Id && sm.EntityName == entityName)
            .Select(sm => sm.StoreId)
            .Distinct()
            .ToArrayAsync();
    }

    /// <summary>Links the entity to the store.</summary>
    public virtual async Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (storeId == 0)
            throw new ArgumentOutOfRangeException(nameof(storeId));

        await _storeMappingRepository.InsertAsync(new StoreMapping
        {
            EntityId = entity.Id,
            EntityName = entity.GetType().Name,
            StoreId = storeId
        });
    }
}
