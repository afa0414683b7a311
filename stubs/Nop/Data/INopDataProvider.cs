// Stand-in of nopCommerce's data provider: table access and bulk operations over linq2db.
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Async;
using Nop.Core;

namespace Nop.Data;

public interface INopDataProvider
{
    IQueryable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity;

    Task<TEntity> InsertEntityAsync<TEntity>(TEntity entity) where TEntity : BaseEntity;

    Task UpdateEntityAsync<TEntity>(TEntity entity) where TEntity : BaseEntity;

    Task UpdateEntitiesAsync<TEntity>(IEnumerable<TEntity> entities) where TEntity : BaseEntity;

    Task DeleteEntityAsync<TEntity>(TEntity entity) where TEntity : BaseEntity;

    Task<int> BulkDeleteAsync<TEntity>(Expression<Func<TEntity, bool>> predicate) where TEntity : BaseEntity;

    Task BulkDeleteEntitiesAsync<TEntity>(IList<TEntity> entities) where TEntity : BaseEntity;

    Task TruncateAsync<TEntity>(bool resetIdentity = false) where TEntity : BaseEntity;
}

public class SqliteNopDataProvider : INopDataProvider
{
    public IQueryable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity =>
        DataSettingsManager.CreateContext().GetTable<TEntity>();

    public async Task<TEntity> InsertEntityAsync<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        using var context = DataSettingsManager.CreateContext();
        entity.Id = await context.InsertWithInt32IdentityAsync(entity);
        return entity;
    }

    public async Task UpdateEntityAsync<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        using var context = DataSettingsManager.CreateContext();
        await context.UpdateAsync(entity);
    }

    public async Task UpdateEntitiesAsync<TEntity>(IEnumerable<TEntity> entities) where TEntity : BaseEntity
    {
        await using var connection = DataSettingsManager.CreateConnection();
        await using var transaction = await connection.BeginTransactionAsync();
        foreach (var entity in entities)
            await connection.UpdateAsync(entity);
        await transaction.CommitAsync();
    }

    public async Task DeleteEntityAsync<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        using var context = DataSettingsManager.CreateContext();
        await context.GetTable<TEntity>().Where(e => e.Id == entity.Id).DeleteAsync();
    }

    public async Task<int> BulkDeleteAsync<TEntity>(Expression<Func<TEntity, bool>> predicate) where TEntity : BaseEntity
    {
        using var context = DataSettingsManager.CreateContext();
        return await context.GetTable<TEntity>().Where(predicate).DeleteAsync();
    }

    public async Task BulkDeleteEntitiesAsync<TEntity>(IList<TEntity> entities) where TEntity : BaseEntity
    {
        using var context = DataSettingsManager.CreateContext();
        foreach (var chunk in entities.Select(e => e.Id).Chunk(500))
            await context.GetTable<TEntity>().Where(e => chunk.Contains(e.Id)).DeleteAsync();
    }

    /// <summary>
    /// resetIdentity is ignored and every row is deleted, whereas nopCommerce passes it on to
    /// linq2db's truncate, which on SQLite also resets the table's identity counter when it is
    /// true.
    /// </summary>
    public async Task TruncateAsync<TEntity>(bool resetIdentity = false) where TEntity : BaseEntity
    {
        using var context = DataSettingsManager.CreateContext();
        await context.GetTable<TEntity>().DeleteAsync();
    }
}
