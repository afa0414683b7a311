using System.Collections.Concurrent;
using System.Net;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Seo;
using Nop.Services.Stores;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

/// <summary>
/// Runtime lookup for inbound migration redirects. Patterns resolve against the
/// live nopCommerce catalog rather than a frozen map: the entity comes from the map,
/// its path from the live URL records. A Squarespace store page maps to a category,
/// so /{store page}/{product} resolves to the imported product under that category.
/// </summary>
public class MigrationRedirectService
{
    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ILanguageService _languageService;
    protected readonly IRepository<MigrationRedirect> _redirectRepository;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IUrlRecordService _urlRecordService;
    protected readonly LocalizationSettings _localizationSettings;
    protected readonly MigrationMapService _mapService;
    protected readonly SeoSettings _seoSettings;

    public MigrationRedirectService(CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ILanguageService languageService,
        IRepository<MigrationRedirect> redirectRepository,
        IStaticCacheManager staticCacheManager,
        IUrlRecordService urlRecordService,
        LocalizationSettings localizationSettings,
        MigrationMapService mapService,
        SeoSettings seoSettings)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _languageService = languageService;
        _redirectRepository = redirectRepository;
        _staticCacheManager = staticCacheManager;
        _urlRecordService = urlRecordService;
        _localizationSettings = localizationSettings;
        _mapService = mapService;
        _seoSettings = seoSettings;
    }

    /// <summary>
    /// The nopCommerce storefront routes and conventional page slugs. A request
    /// under any of these is nopCommerce's own: no redirect is looked up for it.
    /// </summary>
    public static ISet<string> NopRoutePrefixes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "account", "admin", "api", "assets", "backinstock", "blog", "blogs",
        "cart", "category", "checkout", "checkoutattribute",
        "News", "contactattribute", "contactus", "customer", "deliveryinformation", "discountcoupon",
        "favicon.ico", "giftcard",
        "install", "login", "logout", "newsletter",
        "onepagecheckout", "orderdetails", "order", "ordertracking", "page", "passwordrecovery", "poll",
        "privacyinfo", "product", "productdetails_attribute_change", "productquestion", "productreviews",
        "products", "profile", "recentlyviewedproducts", "returnrequest", "robots.txt", "scripts",
        "search", "searchtermautocomplete", "sendemailafterpurchase", "sendproductemail", "sendpm", "sitemap",
        "tag", "themes", "uploaded", "useragreement",
        "vendoragreement", "vendor", "vendors", "vote", "wishlist"
    };
    public static ISet<string> NopRoutePaths { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "/read/topic/10",
        "/read/topic/13",
        "/read/topic/14",
        "/read/topic/15",
        "/read/topic/17",
        "/read/topic/6",
        "/read/topic/9",
        "/read/topic/16",
        "/read/topic/20",
        "/read/topic/21",
        "/read/topic/11",
        "/read/topic/22",
        "/read/topic/24",
        "/read/topic/7",
        "/read/topic/18",
        "/read/topic/19",
        "/read/topic/23",
        "/read/topic/8"
    };
    public static IReadOnlyDictionary<string, string> FixedPaths { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["/home"] = "/",
        ["/searchterm"] = "/search",
        ["/articles"] = "/news",
        ["/terms"] = "/read/topic/16",
        ["/store"] = "/",
        ["/configuration"] = "/support/how-to",
        ["/subscribe"] = "/contactus",
        ["/thanks"] = "/contactus",
        ["/return"] = "/contactus",
    };

    /// <summary>
    /// A subset of the fixed paths, kept apart for callers that treat them conditionally.
    /// </summary>
    public static ISet<string> ConditionalFixedPaths { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "/configuration",
        "/subscribe",
        "/thanks",
        "/return"
    };

    protected async Task<RedirectEntity?> GetCachedEntityAsync(CacheKey key, Func<Task<RedirectEntity?>> acquire)
    {
        var entity = await _staticCacheManager.GetAsync(key, (RedirectEntity?)null);
        if (entity is null)
        {
            // A null cached value means "not looked up yet". A miss is cached too, as
            // an entity that is not Known, for a minute, so a bot hammering a 404
            // cannot turn every request into a lookup.
            entity = await acquire() ?? new RedirectEntity();
            if (!entity.Known)
                key.CacheTime = 1;
            await _staticCacheManager.SetAsync(key, entity);
        }

        return entity.Known ? entity : null;
    }

    protected async Task<RedirectEntity?> GetEntityBySlugAsync(int storeId, SquarespaceEntityType entityType, string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
            return null;

        var key = _staticCacheManager.PrepareKeyForDefaultCache(SquarespaceMigrationDefaults.RedirectSlugCacheKey, storeId, (int)entityType, slug.ToLowerInvariant());
        return await GetCachedEntityAsync(key, async () =>
        {
            var map = await _mapService.GetBySlugAsync(storeId, entityType, slug);
            return map is null ? null : new RedirectEntity
            {
                EntityName = map.NopEntityName,
                EntityId = map.NopEntityId,
                ParentId = map.ParentNopEntityId,
                Known = true
            };
        });
    }

    /// <summary>
    /// The mapped entity of a source path; a path with no mapped entity is cached
    /// as a miss for a minute.
    /// </summary>
    protected async Task<RedirectEntity?> GetEntityByPathAsync(int storeId, string normalizedPath)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(SquarespaceMigrationDefaults.RedirectPathCacheKey, storeId, GetPathHash(storeId, normalizedPath));
        return await GetCachedEntityAsync(key, async () =>
        {
            var map = await _mapService.GetBySourcePathAsync(storeId, normalizedPath);
            return map is { NopEntityId: not 0 } ? new RedirectEntity
            {
                EntityName = map.NopEntityName,
                EntityId = map.NopEntityId,
                ParentId = map.ParentNopEntityId,
                Known = true
            } : null;
        });
    }

    /// <summary>
    /// Keyed by source-path hash (case-insensitive ordinal), so a lookup is a hash
    /// probe per request rather than a scan + normalise of every mapping. Cached
    /// for 60 minutes and cleared by ClearCacheAsync on edits.
    /// </summary>
    protected async Task<Dictionary<string, RedirectEntry>> GetStoreRedirectsAsync(int storeId)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(SquarespaceMigrationDefaults.RedirectCacheKey, storeId);
        key.CacheTime = 60;

        return await _staticCacheManager.GetAsync(key, async () =>
        {
            // Project before materialising, so the other columns of every active
            // mapping are not loaded.
            var rows = await _redirectRepository.Table
                .Where(row => row.StoreId == storeId && row.IsActive)
                .Select(row => new
                {
                    row.Id,
                    row.SourcePath,
                    row.SourcePathHash,
                    row.TargetUrl,
                    row.StatusCode,
                    row.NopEntityName,
                    row.NopEntityId,
                    row.KindId
                })
                .ToListAsync();

            var redirects = new Dictionary<string, RedirectEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                redirects[row.SourcePathHash] = new RedirectEntry
                {
                    Id = row.Id,
                    SourcePath = row.SourcePath,
                    TargetUrl = row.TargetUrl,
                    StatusCode = row.StatusCode,
                    NopEntityName = row.NopEntityName,
                    NopEntityId = row.NopEntityId,
                    KindId = row.KindId
                };
            }

            return redirects;
        });
    }

    /// <summary>
    /// The active wildcard mappings, most specific first, then longest source path first.
    /// </summary>
    protected async Task<IList<RedirectEntry>> GetWildcardRedirectsAsync(int storeId)
    {
        var redirects = await GetStoreRedirectsAsync(storeId);

        return redirects.Values
            .Where(row => row.KindId == (int)RedirectKind.Wildcard && (row.SourcePath?.Contains('*') ?? false))
            .OrderByDescending(row => UrlMappingParser.GetSpecificity(row.SourcePath))
            .ThenByDescending(row => row.SourcePath.Length)
            .ToList();
    }

    public static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        var value = path.Trim();

        // Rows can hold full URLs from the Squarespace export. Redirects match paths only.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            value = uri.AbsolutePath;

        var cut = value.IndexOfAny(['?', '#']);
        if (cut >= 0)
            value = value[..cut];

        value = WebUtility.UrlDecode(value).ToLowerInvariant();

        if (!value.StartsWith('/'))
            value = $"/{value}";

        while (value.Length > 1 && value.EndsWith('/'))
            value = value[..^1];

        return CommonHelper.EnsureMaximumLength(value, SquarespaceMigrationDefaults.PathMaxLength);
    }

    public static string GetPathHash(int storeId, string normalizedPath)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{storeId}|{normalizedPath}")));

    /// <summary>
    /// When SEO-friendly language URLs are on, a request may arrive as /en/...:
    /// peel a leading segment that matches a language's seo code so the lookup
    /// continues on the bare path and the prefix is kept for the redirect.
    /// </summary>
    public virtual async Task<(string Prefix, string Path)> SplitLanguagePrefixAsync(string path, int storeId)
    {
        if (!_localizationSettings.SeoFriendlyUrlsForLanguagesEnabled
            || string.IsNullOrEmpty(path) || path.Length < 3)
        {
            return (string.Empty, path);
        }

        var segment = path.TrimStart('/').Split('/', 2)[0];
        if (segment.Length < 2)
            return (string.Empty, path);

        var isLanguageCode = (await _languageService.GetAllLanguagesAsync(false, storeId))
            .Any(language => string.Equals(language.UniqueSeoCode, segment, StringComparison.OrdinalIgnoreCase));
        if (!isLanguageCode)
            return (string.Empty, path);

        var rest = path.TrimStart('/')[segment.Length..];
        return ($"/{segment}", string.IsNullOrEmpty(rest) ? "/" : rest);
    }

    /// <summary>
    /// Whether the path is a nopCommerce route: a known route prefix, a known route
    /// path, or a single segment that is a reserved URL record slug.
    /// </summary>
    public virtual bool IsNopRoute(string[] segments)
    {
        if (segments is null || segments.Length == 0)
            return false;

        if (NopRoutePrefixes.Contains(segments[0]))
            return true;

        if (segments.Length >= 3 && NopRoutePaths.Contains("/" + segments[0] + "/" + segments[1] + "/" + segments[2]))
            return true;

        if (segments.Length == 1)
        {
            return (_seoSettings.ReservedUrlRecordSlugs ?? [])
                .Contains(segments[0], StringComparer.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>The current storefront path of an entity, including the category prefix for a product when products use category URLs.</summary>
    public virtual async Task<string?> GetEntityPathAsync(string entityName, int entityId, int categoryId = 0)
    {
        if (string.IsNullOrEmpty(entityName) || entityId <= 0)
            return null;

        var slug = await _urlRecordService.GetActiveSlugAsync(entityId, entityName, 0);
        if (string.IsNullOrEmpty(slug))
            return null;

        if (entityName == nameof(Product) && _catalogSettings.ProductUrlStructureTypeId == (int)ProductUrlStructureType.CategoryProduct)
        {
            if (categoryId == 0)
            {
                var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(entityId, false);
                categoryId = productCategories.OrderBy(item => item.DisplayOrder).FirstOrDefault()?.CategoryId ?? 0;
            }

            var categorySlug = categoryId > 0 ? await _urlRecordService.GetActiveSlugAsync(categoryId, nameof(Category), 0) : null;
            if (!string.IsNullOrEmpty(categorySlug))
                return "/" + categorySlug + "/" + slug;
        }

        return "/" + slug;
    }

    /// <summary>
    /// Resolves a path against the live catalog through the migration map: a mapped
    /// source path first, then a site path folded into the listing, then a store
    /// page with its products (a ?category= query picks one of its collections).
    /// </summary>
    public virtual async Task<(string TargetUrl, string EntityName, int EntityId)?> ResolvePatternAsync(int storeId, string path, IQueryCollection? query = null)
    {
        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return null;

        RedirectEntity? found;
        (string TargetUrl, string EntityName, int EntityId)? resolved;

        // A mapped source path resolves to its entity as recorded.
        found = await GetEntityByPathAsync(storeId, path);
        resolved = await ResolveEntityTargetAsync(found);
        if (resolved is not null)
            return resolved;

        // A store page maps to a category: its products resolve under it.
        var storePage = await GetEntityBySlugAsync(storeId, SquarespaceEntityType.StorePage, segments[0]);
        var storePageCategoryId = storePage?.EntityName == nameof(Category) ? storePage.EntityId : 0;

        if (await GetEntityBySlugAsync(storeId, SquarespaceEntityType.Site, segments[0]) is not null && storePage is null)
        {
            // A site path with no store page folds into the listing.
            if (segments.Length == 1)
                return ("/shader-alt-All-Topcoats", null, 0);

            // A three-segment site path searches the listing for its last segment.
            if (segments.Length == 3 && (segments[1] == UrlMappingParser.CategoryFilter || segments[1] == "shop"))
                return ("/shader-alt-All-Topcoats?q=" + Uri.EscapeDataString(segments[2]), null, 0);
        }

        switch (segments.Length)
        {
            case 3 when segments[1] == "products":
                found = await GetEntityBySlugAsync(storeId, SquarespaceEntityType.Product, segments[2]);
                return await ResolveEntityTargetAsync(found, storePageCategoryId);

            case 2 when storePage is not null:
                found = await GetEntityBySlugAsync(storeId, SquarespaceEntityType.Product, segments[1]);
                return await ResolveEntityTargetAsync(found, storePageCategoryId);

            case 1 when storePage is not null:
                // A category query names a collection under the store page; without
                // a mapped one the store page itself is the target.
                var categoryName = query?[UrlMappingParser.CategoryFilter].ToString();
                if (!string.IsNullOrWhiteSpace(categoryName))
                {
                    var collection = await GetEntityByPathAsync(storeId,
                        NormalizePath("/" + segments[0] + "/" + SquarespaceKey.Slugify(categoryName)));
                    var target = await ResolveEntityTargetAsync(collection);
                    if (target is not null)
                        return target;
                }

                return await ResolveEntityTargetAsync(storePage);
        }

        return null;
    }

    /// <summary>
    /// Normalizes a mapped target for this store: a rooted local path that is not a
    /// nopCommerce route or a live URL record is resolved against the catalog or the
    /// fixed paths. Anything else goes out verbatim.
    /// </summary>
    public virtual async Task<string> ResolveTargetAsync(int storeId, string target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return target;

        if (target.StartsWith('/') && !target.StartsWith("//") && !target.StartsWith("/%2"))
        {
            var cut = target.IndexOfAny(['?', '#']);
            var suffix = cut >= 0 ? target[cut..] : string.Empty;
            var path = NormalizePath(target);
            var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length != 0 && !IsNopRoute(segments))
            {
                // A lone segment that is an active URL record is already a live storefront path.
                if (segments.Length == 1)
                {
                    var record = await _urlRecordService.GetBySlugAsync(segments[0]);
                    if (record is { IsActive: true })
                        return target;
                }

                var cleaned = suffix.StartsWith('?') ? suffix.Split('#', 2)[0] : null;
                var query = cleaned is null
                    ? null
                    : new QueryCollection(QueryHelpers.ParseQuery(cleaned));

                var resolved = await ResolvePatternAsync(storeId, path, query);
                if (resolved is not null)
                {
                    // A target resolved through a category query drops the suffix that named it.
                    var categoryName = query?[UrlMappingParser.CategoryFilter].ToString();
                    return resolved.Value.TargetUrl + (string.IsNullOrEmpty(categoryName) ? suffix : string.Empty);
                }

                return FixedPaths.TryGetValue(path, out var fixedTarget) ? fixedTarget + suffix : target;
            }
        }

        return target;
    }

    /// <summary>
    /// Resolves a storefront path to a redirect (or null for anything nopCommerce
    /// already serves): the stored mapping of the path, its mapped entity, the
    /// wildcards, the catalog patterns and finally the fixed paths.
    /// </summary>
    public virtual async Task<RedirectMatch?> FindAsync(int storeId, string path, IQueryCollection? query = null)
    {
        var normalized = NormalizePath(path);
        var segments = normalized.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (normalized == "/" || IsNopRoute(segments))
            return null;

        var redirects = await GetStoreRedirectsAsync(storeId);
        redirects.TryGetValue(GetPathHash(storeId, normalized), out var row);

        // A single segment that is a URL record is a storefront page and passes
        // through, unless a manual or imported mapping claims it for a product.
        if (segments.Length == 1)
        {
            var record = await _urlRecordService.GetBySlugAsync(segments[0]);
            var claimed = row is not null && row.KindId is (int)RedirectKind.UrlMapping or (int)RedirectKind.Manual;
            if (record is not null && (!claimed || !string.Equals(record.EntityName, nameof(Product), StringComparison.InvariantCultureIgnoreCase)))
                return null;
        }

        // With category-prefixed product URLs, a two-segment path ending in such a
        // URL record is nopCommerce's own.
        if (segments.Length == 2 && _catalogSettings.ProductUrlStructureTypeId != (int)ProductUrlStructureType.Product
                && string.Equals((await _urlRecordService.GetBySlugAsync(segments[1]))?.EntityName, nameof(Product), StringComparison.InvariantCultureIgnoreCase))
        {
            return null;
        }

        if (row is not null)
        {
            // An entity-backed mapping follows the entity's current path; otherwise
            // the stored target is resolved.
            var targetUrl = row.TargetUrl;
            if (row.NopEntityId > 0 && !string.IsNullOrEmpty(row.NopEntityName))
                targetUrl = await GetEntityPathAsync(row.NopEntityName, row.NopEntityId) ?? row.TargetUrl;
            else
                targetUrl = await ResolveTargetAsync(storeId, targetUrl);

            if (!string.IsNullOrEmpty(targetUrl))
                return new RedirectMatch
                {
                    RedirectId = row.Id,
                    TargetUrl = targetUrl,
                    StatusCode = row.StatusCode,
                    Kind = (RedirectKind)row.KindId
                };
        }

        // A path the migration map knows resolves to its entity's current path.
        var mappedEntity = await GetEntityByPathAsync(storeId, normalized);
        var entityPath = mappedEntity is null
            ? null
            : await GetEntityPathAsync(mappedEntity.EntityName, mappedEntity.EntityId);

        if (!string.IsNullOrEmpty(entityPath))
        {
            return new RedirectMatch
            {
                TargetUrl = entityPath,
                Kind = RedirectKind.Manual
            };
        }

        foreach (var wildcard in await GetWildcardRedirectsAsync(storeId))
        {
            var captures = UrlMappingParser.MatchWildcard(wildcard.SourcePath, normalized);
            if (captures is null)
                continue;

            var target = await ResolveTargetAsync(storeId, UrlMappingParser.ApplyCaptures(wildcard.TargetUrl, captures));
            if (!string.IsNullOrEmpty(target))
            {
                return new RedirectMatch
                {
                    RedirectId = wildcard.Id,
                    TargetUrl = target,
                    StatusCode = wildcard.StatusCode,
                    Kind = RedirectKind.Wildcard
                };
            }
        }

        var pattern = await ResolvePatternAsync(storeId, normalized, query);
        if (pattern is not null)
        {
            return new RedirectMatch
            {
                TargetUrl = pattern.Value.TargetUrl,
                Kind = RedirectKind.Manual
            };
        }

        return FixedPaths.TryGetValue(normalized, out var fixedTarget)
            ? new RedirectMatch { TargetUrl = fixedTarget, Kind = RedirectKind.Manual }
            : null;
    }

    /// <summary>
    /// Builds the final target URL: prepends the request's language prefix to a
    /// local target so redirects keep the visitor in their language, and merges
    /// the request's query string (minus the dropped params) into the target's.
    /// External targets get no prefix.
    /// </summary>
    /// <returns>The target URL for the redirect.</returns>
    public static string BuildTargetUrl(RedirectMatch match, string languagePrefix, QueryString queryString, bool preserveQueryString)
    {
        var target = (match.TargetUrl ?? string.Empty).Trim();

        // Only an absolute http(s) URL that does not start with a slash or a
        // backslash is external.
        var isExternal = Uri.TryCreate(target, UriKind.Absolute, out var external)
            && !target.StartsWith('/') && !target.StartsWith('\\')
            && (external.Scheme == Uri.UriSchemeHttp || external.Scheme == Uri.UriSchemeHttps);

        // A leading run of slashes or backslashes, which browsers may follow
        // off-site, is collapsed into one rooted path.
        if (!isExternal)
            target = "/" + target.TrimStart('/', '\\');

        if (!isExternal && !string.IsNullOrEmpty(languagePrefix))
            target = languagePrefix + target;

        if (!preserveQueryString || !queryString.HasValue)
            return target;

        var requestQuery = QueryHelpers.ParseQuery(queryString.Value);
        var kept = requestQuery
            .Where(parameter => !SquarespaceMigrationDefaults.DroppedQueryKeys.Contains(parameter.Key, StringComparer.OrdinalIgnoreCase)
                && !parameter.Key.StartsWith("__utm", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (kept.Count == 0)
            return target;

        var cut = target.IndexOf('?');
        var targetQuery = cut >= 0 ? QueryHelpers.ParseQuery(target[cut..]) : new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>();
        var path = cut >= 0 ? target[..cut] : target;

        var merged = targetQuery.ToDictionary(item => item.Key, item => item.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in kept.Where(parameter => !merged.ContainsKey(parameter.Key)))
            merged[parameter.Key] = parameter.Value.ToString();

        return QueryHelpers.AddQueryString(path, merged);
    }
    private static readonly ConcurrentDictionary<int, (int Pending, DateTime FlushedUtc)> HitCounters = new();

    /// <summary>Counts redirect hits in memory and flushes at most every ten seconds.</summary>
    public virtual async Task IncrementHitAsync(RedirectMatch? match)
    {
        if (match?.RedirectId is not > 0)
            return;

        var redirectId = match.RedirectId;
        var now = DateTime.UtcNow;
        var state = HitCounters.AddOrUpdate(redirectId,
            _ => (1, DateTime.MinValue),
            (_, current) => (current.Pending + 1, current.FlushedUtc));

        if (now - state.FlushedUtc < TimeSpan.FromSeconds(10))
            return;

        HitCounters[redirectId] = (0, now);

        var redirect = await _redirectRepository.GetByIdAsync(redirectId);
        if (redirect is null)
            return;

        redirect.HitCount += state.Pending;
        redirect.LastHitUtc = now;

        await _redirectRepository.UpdateAsync(redirect, false);
    }

    /// <summary>
    /// Creates or updates one path's mapping (admin UI / import). An existing
    /// mapping is left as it is when overwriting is off or it belongs to no import run.
    /// </summary>
    /// <returns>The mapping and whether a new one was created (false = an existing mapping, updated or left as it was).</returns>
    public virtual async Task<(MigrationRedirect Redirect, bool Created)> UpsertAsync(int storeId, string sourcePath, string targetUrl,
        RedirectKind kind, string? nopEntityName, int nopEntityId, int statusCode, int runId, bool overwrite = true)
    {
        var normalized = NormalizePath(sourcePath);
        var hash = GetPathHash(storeId, normalized);

        var existing = await _redirectRepository.Table
            .FirstOrDefaultAsync(row => row.StoreId == storeId && row.SourcePathHash == hash);

        if (existing is not null && !overwrite)
            return (existing, false);

        if (existing is not null && existing.RunId == 0)
            return (existing, false);

        var inserting = existing is null;
        var redirect = existing ?? new MigrationRedirect
        {
            StoreId = storeId,
            SourcePath = normalized,
            SourcePathHash = hash,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow
        };

        redirect.TargetUrl = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(targetUrl) ? "/" : targetUrl.Trim(), SquarespaceMigrationDefaults.PathMaxLength);
        redirect.Kind = kind;
        redirect.NopEntityName = nopEntityId > 0 ? nopEntityName : null;
        redirect.NopEntityId = nopEntityId;
        redirect.StatusCode = statusCode is 301 or 302 ? statusCode : 0;
        if (inserting)
            redirect.RunId = runId;

        if (inserting)
            await _redirectRepository.InsertAsync(redirect, false);
        else
            await _redirectRepository.UpdateAsync(redirect, false);

        return (redirect, inserting);
    }

    public virtual Task<MigrationRedirect> GetByIdAsync(int id)
        => _redirectRepository.GetByIdAsync(id, default);

    public virtual async Task InsertAsync(MigrationRedirect redirect)
    {
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);

        await _redirectRepository.InsertAsync(redirect, false);
        await ClearCacheAsync();
    }

    public virtual async Task UpdateAsync(MigrationRedirect redirect)
    {
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);

        await _redirectRepository.UpdateAsync(redirect, false);
        await ClearCacheAsync();
    }

    /// <summary>Whether another mapping already owns this normalized path in the store (uniqueness check before a line edit).</summary>
    public virtual async Task<bool> PathExistsAsync(int storeId, string sourcePath, int exceptId)
    {
        var hash = GetPathHash(storeId, NormalizePath(sourcePath));

        return await _redirectRepository.Table
            .AnyAsync(row => row.StoreId == storeId && row.SourcePathHash == hash && row.Id != exceptId);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // Deleted in chunks so each statement stays within the SQL parameter limit.
        foreach (var chunk in ids.Chunk(SquarespaceMigrationDefaults.SqlInChunk))
            await _redirectRepository.DeleteAsync(e => chunk.Contains(e.Id));

        await ClearCacheAsync();
    }

    /// <summary>
    /// Deletes the mappings of an import run; a run id of zero or less deletes
    /// every import-run mapping of the store.
    /// </summary>
    public virtual async Task<int> DeleteByRunAsync(int runId, int storeId)
    {
        int removed;
        if (runId <= 0)
            removed = await _redirectRepository.DeleteAsync(e => e.StoreId == storeId && e.RunId > 0);
        else
            removed = await _redirectRepository.DeleteAsync(e => e.RunId == runId);

        await ClearCacheAsync();

        return removed;
    }

    public virtual Task<IPagedList<MigrationRedirect>> SearchAsync(int? storeId = null, int? kindId = null, int? runId = null,
        string? searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _redirectRepository.Table;

        if (storeId.HasValue)
            query = query.Where(row => row.StoreId == storeId.Value);

        if (kindId.HasValue)
            query = query.Where(row => row.KindId == kindId.Value);

        if (runId.HasValue)
            query = query.Where(row => row.RunId == runId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim().ToLowerInvariant();
            query = query.Where(row => row.SourcePath.Contains(text) || row.TargetUrl.Contains(text));
        }

        return query.OrderBy(row => row.SourcePath).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Re-resolves entity-backed targets after a catalog or CMS import: a mapping's
    /// stored target can predate a re-import (a product re-created under its import
    /// slug without being re-mapped).
    /// </summary>
    /// <returns>The number of mappings whose target changed.</returns>
    public virtual async Task<int> RefreshTargetsAsync(int? storeId)
    {
        var updated = 0;
        var afterId = 0;

        while (true)
        {
            var query = _redirectRepository.Table
                .Where(row => row.Id > afterId && row.NopEntityId > 0);

            if (storeId.HasValue)
                query = query.Where(row => row.StoreId == storeId.Value);

            var batch = await query
                .OrderBy(row => row.Id)
                .Take(SquarespaceMigrationDefaults.SqlInChunk)
                .ToListAsync();

            if (!batch.Any())
                break;

            foreach (var redirect in batch)
            {
                var path = await GetEntityPathAsync(redirect.NopEntityName, redirect.NopEntityId);
                if (string.IsNullOrEmpty(path) || string.Equals(path, redirect.TargetUrl, StringComparison.Ordinal))
                    continue;

                redirect.TargetUrl = CommonHelper.EnsureMaximumLength(path, SquarespaceMigrationDefaults.PathMaxLength);
                await _redirectRepository.UpdateAsync(redirect, false);
                updated++;
            }

            afterId = batch[^1].Id;
        }

        await ClearCacheAsync();

        return updated;
    }

	/// <summary>
	/// The storefront path of a found entity as the tuple ResolvePatternAsync returns
	/// (GetEntityPathAsync for a product also emits its default category path).
	/// </summary>
	private async Task<(string TargetUrl, string EntityName, int EntityId)?> ResolveEntityTargetAsync(RedirectEntity? found, int categoryId = 0)
	{
		if (found is not null && found.EntityId > 0)
		{
			var path = await GetEntityPathAsync(found.EntityName, found.EntityId, categoryId);
			if (path is not null)
				return (path, found.EntityName, found.EntityId);
		}

		return null;
	}

    /// <summary>
    /// Drops every cached redirect lookup.
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync(SquarespaceMigrationDefaults.RedirectCachePrefix);
    }
}
