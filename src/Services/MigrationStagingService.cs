using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

/// <summary>
/// Service providing access to the migration staging table
/// </summary>
public class MigrationStagingService
{
    #region Fields

    protected readonly IRepository<MigrationStaging> _stagingRepository;

    #endregion

    #region Ctor

    public MigrationStagingService(IRepository<MigrationStaging> stagingRepository)
    {
        _stagingRepository = stagingRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Bulk-insert staging rows
    /// </summary>
    /// <param name="rows">Rows to insert</param>
    public virtual async Task InsertBatchAsync(IList<MigrationStaging> rows)
    {
        if (rows is null || !rows.Any())
            return;

        await _stagingRepository.InsertAsync(rows, false);
    }

    /// <summary>
    /// Gets pending staging rows after a watermark id, ordered by id (keyset pagination)
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="stepType">Migration step type</param>
    /// <param name="entityTypes">Entity types to include</param>
    /// <param name="afterId">Only rows with an id greater than this are returned</param>
    /// <param name="batchSize">Maximum number of rows</param>
    /// <returns>Staging rows</returns>
    public virtual async Task<IList<MigrationStaging>> GetPendingBatchAsync(int runId,
        MigrationStepType stepType, SquarespaceEntityType[] entityTypes, int afterId, int batchSize)
    {
        var typeIds = entityTypes.Select(type => (int)type).ToArray();
        const int pending = (int)StagingStatus.Pending;

        var query = _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType && row.StatusId == pending
                && row.Id > afterId && typeIds.Contains(row.EntityTypeId));

        return await query
            .OrderBy(row => row.Id).Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Gets staging rows for the specified step and entity types after a watermark id, ordered by id
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="stepType">Migration step type</param>
    /// <param name="entityTypes">Entity types to include</param>
    /// <param name="afterId">Only rows with an id greater than this are returned</param>
    /// <param name="batchSize">Maximum number of rows</param>
    /// <returns>Staging rows</returns>
    public virtual async Task<IList<MigrationStaging>> GetBatchAsync(int runId,
        MigrationStepType stepType, SquarespaceEntityType[] entityTypes, int afterId, int batchSize)
    {
        var typeIds = entityTypes.Select(type => (int)type).ToArray();

        var query = _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType && row.Id > afterId
                && typeIds.Contains(row.EntityTypeId));

        return await query
            .OrderBy(row => row.Id).Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the children of the specified parent gids
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="parentGids">Parent gids</param>
    /// <param name="entityType">Child entity type (null = any type)</param>
    /// <returns>Staging rows</returns>
    public virtual async Task<IList<MigrationStaging>> GetChildrenAsync(int runId,
        IEnumerable<string> parentGids, SquarespaceEntityType? entityType = null)
    {
        var rows = new List<MigrationStaging>();

        foreach (var chunk in parentGids.Where(gid => !string.IsNullOrEmpty(gid)).Distinct()
            .Chunk(SquarespaceMigrationDefaults.SqlInChunk))
        {
            var query = _stagingRepository.Table
                .Where(row => row.RunId == runId && chunk.Contains(row.ParentKey));

            if (entityType.HasValue)
                query = query.Where(row => row.EntityTypeId == (int)entityType.Value);

            rows.AddRange(await query.ToListAsync());
        }

        return rows.OrderBy(row => row.SortOrder).ThenBy(row => row.Id).ToList();
    }

    /// <summary>
    /// Gets staging rows by their gids
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="gids">Gids to find</param>
    /// <param name="entityType">Entity type (null = any type)</param>
    /// <returns>Staging rows</returns>
    public virtual async Task<IList<MigrationStaging>> GetByGidsAsync(int runId,
        IEnumerable<string> gids, SquarespaceEntityType? entityType = null)
    {
        var rows = new List<MigrationStaging>();

        foreach (var chunk in gids.Where(gid => !string.IsNullOrEmpty(gid)).Distinct()
            .Chunk(SquarespaceMigrationDefaults.SqlInChunk))
        {
            var query = _stagingRepository.Table
                .Where(row => row.RunId == runId && chunk.Contains(row.SourceKey));

            if (entityType.HasValue)
                query = query.Where(row => row.EntityTypeId == (int)entityType.Value);

            rows.AddRange(await query.ToListAsync());
        }

        return rows.OrderBy(row => row.SortOrder).ThenBy(row => row.Id).ToList();
    }

    /// <summary>
    /// Gets all staging rows for the specified step and entity type
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="stepType">Migration step type</param>
    /// <param name="entityType">Entity type</param>
    /// <returns>Staging rows</returns>
    public virtual async Task<IList<MigrationStaging>> GetAllAsync(int runId,
        MigrationStepType stepType, SquarespaceEntityType entityType)
    {
        return await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType && row.EntityTypeId == (int)entityType)
            .OrderBy(row => row.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets a sample of staging rows for the specified step and entity type
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="stepType">Migration step type</param>
    /// <param name="entityType">Entity type (null = any type)</param>
    /// <param name="count">Maximum number of rows</param>
    /// <returns>Staging rows</returns>
    public virtual async Task<IList<MigrationStaging>> GetSamplesAsync(int runId,
        MigrationStepType stepType, SquarespaceEntityType? entityType, int count)
    {
        var query = _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType);

        if (entityType.HasValue)
            query = query.Where(row => row.EntityTypeId == (int)entityType.Value);

        return await query
            .OrderBy(row => row.Id).Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Bulk-update staging rows
    /// </summary>
    /// <param name="rows">Rows to update</param>
    public virtual async Task UpdateAsync(IList<MigrationStaging> rows)
    {
        if (rows is null || !rows.Any())
            return;

        foreach (var row in rows)
            row.Error = CommonHelper.EnsureMaximumLength(row.Error, 4000);

        await _stagingRepository.UpdateAsync(rows, false);
    }

    /// <summary>
    /// Gets the number of staging rows with the specified filters
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="stepType">Migration step type (null = any)</param>
    /// <param name="entityTypes">Entity types to include (null = all)</param>
    /// <param name="status">Staging status (null = any)</param>
    /// <returns>Number of staging rows</returns>
    public virtual async Task<int> CountAsync(int runId, MigrationStepType? stepType = null,
        SquarespaceEntityType[] entityTypes = null, StagingStatus? status = null)
    {
        var query = _stagingRepository.Table.Where(row => row.RunId == runId);

        if (stepType.HasValue)
            query = query.Where(row => row.StepTypeId == (int)stepType.Value);

        if (entityTypes?.Any() == true)
        {
            var typeIds = entityTypes.Select(type => (int)type).ToArray();
            query = query.Where(row => typeIds.Contains(row.EntityTypeId));
        }

        if (status.HasValue)
            query = query.Where(row => row.StatusId == (int)status.Value);

        return await query.CountAsync();
    }

    /// <summary>
    /// Resets failed rows of the specified step back to pending
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="stepType">Migration step type</param>
    /// <returns>Number of reset rows</returns>
    public virtual async Task<int> ResetFailedAsync(int runId, MigrationStepType stepType)
    {
        const int failed = (int)StagingStatus.Failed;
        var count = 0;

        while (true)
        {
            var rows = await _stagingRepository.Table
                .Where(row => row.RunId == runId && row.StepTypeId == (int)stepType && row.StatusId == failed)
                .OrderBy(row => row.Id)
                .Take(SquarespaceMigrationDefaults.SqlInChunk)
                .ToListAsync();

            if (!rows.Any())
                break;

            foreach (var row in rows)
            {
                row.Status = StagingStatus.Pending;
                row.Error = null;
            }

            await _stagingRepository.UpdateAsync(rows, false);

            count += rows.Count;
        }

        return count;
    }

    /// <summary>
    /// Deletes all staging rows of the specified run
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <returns>Async task returning number of deleted rows</returns>
    public virtual async Task<int> DeleteByRunAsync(int runId)
    {
        return await _stagingRepository.DeleteAsync(row => row.RunId == runId);
    }

    /// <summary>
    /// Deletes all staging rows of the specified step
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="stepType">Migration step type</param>
    /// <returns>Async task returning number of deleted rows</returns>
    public virtual async Task<int> DeleteStepAsync(int runId, MigrationStepType stepType)
    {
        return await _stagingRepository.DeleteAsync(row => row.RunId == runId && row.StepTypeId == (int)stepType);
    }

    /// <summary>
    /// Deletes all staging rows of the specified step and entity types
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="stepType">Migration step type</param>
    /// <param name="entityTypes">Entity types to delete</param>
    /// <returns>Async task returning number of deleted rows</returns>
    public virtual async Task<int> DeleteStepAsync(int runId, MigrationStepType stepType, SquarespaceEntityType[] entityTypes)
    {
        var typeIds = entityTypes.Select(type => (int)type).ToArray();

        return await _stagingRepository.DeleteAsync(row => row.RunId == runId
            && row.StepTypeId == (int)stepType
            && typeIds.Contains(row.EntityTypeId));
    }

    /// <summary>
    /// Deletes staging rows of the specified step types whose source or parent key is within the keys
    /// </summary>
    /// <param name="runId">Migration run id</param>
    /// <param name="stepTypes">Migration step types</param>
    /// <param name="keys">Source keys to delete</param>
    /// <returns>Async task returning number of deleted rows</returns>
    public virtual async Task<int> DeleteByKeysAsync(int runId, MigrationStepType[] stepTypes, IEnumerable<string> keys)
    {
        var count = 0;
        var stepTypeIds = stepTypes.Select(type => (int)type).ToArray();

        foreach (var chunk in keys.Where(key => !string.IsNullOrEmpty(key)).Distinct().Chunk(SquarespaceMigrationDefaults.SqlInChunk))
        {
            count += await _stagingRepository.DeleteAsync(row => row.RunId == runId
                && stepTypeIds.Contains(row.StepTypeId)
                && (chunk.Contains(row.SourceKey) || chunk.Contains(row.ParentKey)));
        }

        return count;
    }

    #endregion
}
