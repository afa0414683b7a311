using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

/// <summary>
/// Crosswalk between Squarespace GIDs and nopCommerce entity ids. Every cross-reference, URL path
/// and ownership decision in the toolkit flows through here. Rows are cached per store for the
/// duration of a run: the working set is on the order of GIDs referenced by already-staged records.
/// </summary>
public class MigrationMapService
{
    protected const int MaxCachedMaps = 300000;

    protected readonly IRepository<MigrationMap> _mapRepository;

    protected readonly Dictionary<string, MigrationMap> _cache = new(StringComparer.Ordinal);
    protected readonly HashSet<string> _missing = new(StringComparer.Ordinal);

    public MigrationMapService(IRepository<MigrationMap> mapRepository)
    {
        _mapRepository = mapRepository;
    }

    protected static string Key(int storeId, string gid) => $"{storeId}|{gid}";

    protected void Remember(MigrationMap map)
    {
        if (_cache.Count >= MaxCachedMaps)
            _cache.Clear();

        var key = Key(map.StoreId, map.SourceKey);
        _cache[key] = map;
        _missing.Remove(key);
    }

    /// <summary>
    /// Hash used for change detection on re-staging.
    /// </summary>
    public static string GetContentHash(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json ?? string.Empty);

        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    public virtual async Task<MigrationMap> GetAsync(int storeId, string gid)
    {
        if (string.IsNullOrEmpty(gid))
            return null;

        var key = Key(storeId, gid);

        if (_cache.TryGetValue(key, out var cached))
            return cached;

        if (_missing.Contains(key))
            return null;

        var map = await _mapRepository.Table
            .FirstOrDefaultAsync(m => m.StoreId == storeId && m.SourceKey == gid);

        if (map == null)
        {
            if (_missing.Count >= MaxCachedMaps)
                _missing.Clear();

            _missing.Add(key);

            return null;
        }

        Remember(map);

        return map;
    }

    public virtual async Task<int> GetNopIdAsync(int storeId, string gid)
    {
        var map = await GetAsync(storeId, gid);

        return map?.NopEntityId ?? 0;
    }

    /// <summary>
    /// Loads many mappings in a handful of queries instead of one query per reference. Columns routinely
    /// carry thousands of GIDs, so the per-GID lookup is the difference between an import that finishes
    /// and one that does not. Results are cached, missing GIDs are remembered as missing.
    /// </summary>
    public virtual async Task<IDictionary<string, MigrationMap>> GetManyAsync(int storeId, IEnumerable<string> gids)
    {
        var result = new Dictionary<string, MigrationMap>(StringComparer.Ordinal);

        var toLoad = new List<string>();

        foreach (var gid in gids.Where(gid => !string.IsNullOrEmpty(gid)).Distinct())
        {
            if (_cache.TryGetValue(Key(storeId, gid), out var cached))
            {
                result[gid] = cached;

                continue;
            }

            if (!_missing.Contains(Key(storeId, gid)))
                toLoad.Add(gid);
        }

        foreach (var chunk in toLoad.Chunk(SquarespaceMigrationDefaults.SqlInChunk))
        {
            var maps = await _mapRepository.Table
                .Where(map => map.StoreId == storeId && chunk.Contains(map.SourceKey))
                .ToListAsync();

            foreach (var map in maps)
            {
                Remember(map);

                result[map.SourceKey] = map;
            }

            foreach (var gid in chunk.Where(gid => !result.ContainsKey(gid)))
                _missing.Add(Key(storeId, gid));
        }

        return result;
    }

    /// <summary>
    /// Loads a whole entity type into the cache in one pass, so that planning and the resolvers read from
    /// memory instead of issuing a query per row. Bounded by the cache cap so a very large store cannot
    /// blow the memory budget; rows beyond the cap are still resolved lazily.
    /// </summary>
    public virtual async Task PreloadAsync(int storeId, SquarespaceEntityType entityType)
    {
        const int pageSize = 5000;

        var typeId = (int)entityType;

        var lastId = 0;

        while (_cache.Count < MaxCachedMaps)
        {
            var page = await _mapRepository.Table
                .Where(map => map.StoreId == storeId && map.EntityTypeId == typeId && map.Id > lastId)
                .OrderBy(map => map.Id)
                .Take(pageSize)
                .ToListAsync();

            if (!page.Any())
                break;

            foreach (var map in page)
                Remember(map);

            lastId = page.Last().Id;
        }
    }

    public virtual async Task<MigrationMap> GetByNopIdAsync(int? storeId, SquarespaceEntityType entityType, int nopEntityId)
    {
        return await GetByNopIdAsync(storeId, entityType, nopEntityId, null);
    }

    /// <summary>
    /// Given a nop id and the entity type it is expected to be, find the mapping.
    /// </summary>
    public virtual async Task<MigrationMap> GetByNopIdAsync(int? storeId, SquarespaceEntityType entityType, int nopEntityId, string nopEntityName)
    {
        var typeId = (int)entityType;

        var query = _mapRepository.Table
            .Where(map => map.EntityTypeId == typeId && map.NopEntityId == nopEntityId);

        if (storeId.HasValue)
            query = query.Where(map => map.StoreId == storeId.Value);

        if (!string.IsNullOrEmpty(nopEntityName))
            query = query.Where(map => map.NopEntityName == nopEntityName);

        return await query.OrderByDescending(map => map.Id).FirstOrDefaultAsync();
    }

    #region Url paths

    /// <summary>
    /// Trims, percent decodes (except for customer-keyed types) and lowercases a slug. This is the
    /// canonical form for every slug comparison, so both sides are normalized here rather than
    /// assuming the stored value changes.
    /// </summary>
    public static string NormalizeSlug(SquarespaceEntityType entityType, string slug)
    {
        // Customer profile and address keys get no percent decoding.
        var value = slug.Trim();

        if (entityType != SquarespaceEntityType.Profile
            && entityType != SquarespaceEntityType.ProfileAddress
            && entityType != SquarespaceEntityType.OrderCustomer)
        {
            // Decode before normalizing so an already-percent-encoded slug does not double-encode.
            if (value.Contains('%'))
            {
                try
                {
                    value = Uri.UnescapeDataString(value);
                }
                catch (UriFormatException)
                {
                    // Keep the raw value if it is not valid percent encoding.
                }
            }
        }

        return value.ToLowerInvariant();
    }

    public virtual async Task<MigrationMap> GetBySlugAsync(int storeId, SquarespaceEntityType entityType, string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
            return null;

        var typeId = (int)entityType;
        var normalized = NormalizeSlug(entityType, slug);

        return await _mapRepository.Table
            .Where(map => map.StoreId == storeId && map.EntityTypeId == typeId && map.Slug == normalized)
            .OrderByDescending(map => map.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// SHA256 of the store id and the normalized path. This hash is keyed per store and compared
    /// between the planning phase and the apply phase, so it must be stable.
    /// </summary>
    public static string GetPathHash(int storeId, string normalizedPath)
    {
        var bytes = Encoding.UTF8.GetBytes($"{storeId}|{normalizedPath}");

        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Resolves a Squarespace source path onto a migrated entity. Candidates are found by path hash and
    /// then compared exactly; a mapping with a nopCommerce id is preferred.
    /// </summary>
    public virtual async Task<MigrationMap> GetBySourcePathAsync(int storeId, string normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath) || normalizedPath == "/")
            return null;

        var hash = GetPathHash(storeId, normalizedPath);

        var candidates = await _mapRepository.Table
            .Where(map => map.StoreId == storeId && map.SourcePathHash == hash)
            .OrderByDescending(map => map.Id)
            .Take(10)
            .ToListAsync();

        return candidates.Where(map => string.Equals(map.SourcePath, normalizedPath, StringComparison.Ordinal))
            .OrderByDescending(map => map.NopEntityId > 0)
            .FirstOrDefault();
    }

    #endregion

    #region Provenance

    public virtual async Task<IList<MigrationMap>> GetByTypeAsync(int storeId, SquarespaceEntityType entityType)
    {
        var typeId = (int)entityType;

        return await _mapRepository.Table
            .Where(map => map.StoreId == storeId && map.EntityTypeId == typeId)
            .OrderBy(map => map.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Batches of mappings for the undo phase. With a positive run id, only mappings created by that
    /// run are returned.
    /// </summary>
    public virtual async Task<IList<MigrationMap>> GetForUndoAsync(int runId, int storeId, SquarespaceEntityType[] entityTypes, int afterId, int batchSize)
    {
        var typeIds = entityTypes.Select(type => (int)type).ToArray();

        var query = _mapRepository.Table
            .Where(map => map.StoreId == storeId
                && typeIds.Contains(map.EntityTypeId)
                && map.Id > afterId);

        if (runId > 0)
            query = query.Where(map => map.CreatedByRunId == runId);

        return await query
            .OrderBy(map => map.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    public virtual async Task<IList<MigrationMap>> GetByRunAsync(int runId, int storeId, SquarespaceEntityType[] entityTypes, int afterId, int batchSize)
    {
        var typeIds = entityTypes.Select(type => (int)type).ToArray();

        return await _mapRepository.Table
            .Where(map => map.RunId == runId
                && map.StoreId == storeId
                && typeIds.Contains(map.EntityTypeId)
                && map.Id > afterId)
            .OrderBy(map => map.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    public virtual async Task<MigrationMap> SaveAsync(int storeId, SquarespaceEntityType entityType, string gid, string nopEntityName, int nopEntityId, int runId, bool createdByPlugin, string slug = null, int parentNopEntityId = 0, DateTime? sourceModifiedUtc = null, string contentHash = null, string extraJson = null, string sourcePath = null)
    {
        gid = SquarespaceKey.StagingKey(gid);

        var map = await GetAsync(storeId, gid);

        var now = DateTime.UtcNow;

        if (map == null)
        {
            map = new MigrationMap
            {
                StoreId = storeId,
                EntityType = entityType,
                SourceKey = gid,
                CreatedByPlugin = createdByPlugin,
                CreatedByRunId = runId,
                CreatedOnUtc = now
            };
        }
        else if (map.NopEntityId != nopEntityId || map.NopEntityName != nopEntityName)
        {
            map.CreatedByPlugin = createdByPlugin;
            map.CreatedByRunId = runId;
        }

        map.EntityType = entityType;
        map.NopEntityName = nopEntityName;
        map.NopEntityId = nopEntityId;
        map.RunId = runId;
        map.UpdatedOnUtc = now;

        if (parentNopEntityId > 0)
            map.ParentNopEntityId = parentNopEntityId;

        if (slug != null)
            map.Slug = CommonHelper.EnsureMaximumLength(NormalizeSlug(entityType, slug), 400);

        if (sourceModifiedUtc.HasValue)
            map.SourceModifiedUtc = sourceModifiedUtc;

        if (contentHash != null)
            map.ContentHash = contentHash;

        if (extraJson != null)
            map.ExtraJson = extraJson;

        if (!string.IsNullOrEmpty(sourcePath) && sourcePath != "/")
        {
            map.SourcePath = CommonHelper.EnsureMaximumLength(sourcePath, SquarespaceMigrationDefaults.PathMaxLength);
            map.SourcePathHash = GetPathHash(storeId, map.SourcePath);
        }

        if (map.Id == 0)
            await _mapRepository.InsertAsync(map, false);
        else
            await _mapRepository.UpdateAsync(map, false);

        Remember(map);

        return map;
    }

    /// <summary>
    /// Operator facing mapping inspector. Every filter is optional and combined with the others.
    /// Text matching is a plain Contains on the source GID, the slug and the source path, or an exact
    /// nopCommerce id when the text is a number: operators often only have half of a Squarespace path
    /// or a truncated GID.
    /// </summary>
    public virtual async Task<IPagedList<MigrationMap>> SearchAsync(int? storeId = null, int? entityTypeId = null, int? runId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _mapRepository.Table;

        if (storeId.HasValue)
            query = query.Where(map => map.StoreId == storeId.Value);

        if (entityTypeId.HasValue)
            query = query.Where(map => map.EntityTypeId == entityTypeId.Value);

        if (runId.HasValue)
            query = query.Where(map => map.RunId == runId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();

            if (int.TryParse(text, out var nopId))
                query = query.Where(map => map.NopEntityId == nopId || map.SourceKey.Contains(text));
            else
            {
                var lower = text.ToLowerInvariant();

                query = query.Where(map =>
                    map.SourceKey.Contains(text)
                    || (map.Slug != null && map.Slug.Contains(lower))
                    || (map.SourcePath != null && map.SourcePath.Contains(lower)));
            }
        }

        return await query.OrderByDescending(map => map.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<MigrationMap> GetByIdAsync(int id) =>
        await _mapRepository.GetByIdAsync(id);

    public virtual async Task DeleteAsync(MigrationMap map)
    {
        _cache.Remove(Key(map.StoreId, map.SourceKey));

        await _mapRepository.DeleteAsync(map, false);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        _cache.Clear();

        foreach (var chunk in ids.Chunk(SquarespaceMigrationDefaults.SqlInChunk))
            await _mapRepository.DeleteAsync(map => chunk.Contains(map.Id));
    }

    public virtual async Task<IDictionary<SquarespaceEntityType, int>> CountByRunAsync(int runId)
    {
        var rows = await _mapRepository.Table
            .Where(map => map.RunId == runId)
            .GroupBy(map => map.EntityTypeId)
            .Select(group => new { EntityTypeId = group.Key, Count = group.Count() })
            .ToListAsync();

        return rows.ToDictionary(item => (SquarespaceEntityType)item.EntityTypeId, item => item.Count);
    }

    #endregion

    public virtual void ClearCache()
    {
        _cache.Clear();

        _missing.Clear();
    }
}
