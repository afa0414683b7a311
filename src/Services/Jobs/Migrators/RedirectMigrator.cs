/*
 * Turns the site's URL-mapping settings text, and the paths of migrated entities, into store
 * redirects. ExtractAsync parses the text into one staging row per distinct rule and logs the
 * malformed lines. LoadAsync passes each staged row to LoadMappingAsync, which skips unusable
 * sources, rewrites or resolves the target, upserts the redirect and records a map entry. Unless
 * the run is a dry run, PostLoadAsync then adds fixed redirects, a blog-root redirect and
 * redirects from each migrated entity's old path to its current path, and clears the redirect
 * cache. CountAsync, ExtractAsync and the loader each parse or read the same settings text
 * independently.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Microsoft.AspNetCore.Http;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

public class RedirectMigrator : EntityMigratorBase
{
    /// <summary>
    /// Every redirect write, path normalization, route check, pattern resolution and cache clear in
    /// this class goes through this service.
    /// </summary>
    protected readonly MigrationRedirectService _redirectService;

    public RedirectMigrator(
        MigrationServices services,
        MigrationRedirectService redirectService) : base(services)
    {
        _redirectService = redirectService;
    }
    public override MigrationStepType StepType => MigrationStepType.Redirects;

    public override Task<int?> CountAsync(MigrationContext context)
    {
        // This counts parsed rules before de-duplication, so it can be larger than the number of
        // rows ExtractAsync stores.
        return Task.FromResult<int?>(UrlMappingParser.Parse(context.Settings.UrlMappingsText).Rules.Count);
    }

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Clears this run's staged rows for the step first, so a repeated extract does not stack
        // on an earlier one.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        var result = UrlMappingParser.Parse(context.Settings.UrlMappingsText);
        var rows = new List<MigrationStaging>();
        // Rules whose normalized lines give the same key collapse to the first one in text order,
        // compared ordinally.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var rule in result.Rules)
        {
            var key = SquarespaceKey.ForMapping(rule.NormalizedLine);
            if (!seen.Add(key))
                continue;

            // LoadMappingAsync reads from, to, sourcePattern, targetPattern, statusCode and
            // isWildcard back out of this payload; lineNumber and isExternal are stored but not
            // read in this class.
            var json = new JsonObject
            {
                ["lineNumber"] = rule.LineNumber,
                ["from"] = rule.From,
                ["to"] = rule.To,
                ["sourcePattern"] = rule.SourcePattern,
                ["targetPattern"] = rule.TargetPattern,
                ["statusCode"] = rule.StatusCode,
                ["isWildcard"] = rule.IsWildcard,
                ["isExternal"] = rule.IsExternal
            };

            rows.Add(NewRow(context, SquarespaceEntityType.UrlMapping, key, null, rule.LineNumber, json.ToJsonString()));
        }

        // Logging is capped at 50 lines: with 73 ignored lines, 50 are logged one by one, followed
        // by a single warning that 23 more were not.
        foreach (var ignored in result.Ignored.Take(50))
        {
            await WarnAsync(context, $"Mapping line {ignored.LineNumber} ignored: {ignored.Reason}: {ignored.Line}");
        }

        if (result.Ignored.Count > 50)
            await WarnAsync(context, $"{result.Ignored.Count - 50} more malformed mapping lines were not logged individually.");

        await StoreRowsAsync(context, rows, false);
        await EndExtractAsync(context, rows.Count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Only UrlMapping rows are loaded, in default-sized batches, with each row's JSON handed
        // to LoadMappingAsync.
        await LoadRootsAsync(context, [SquarespaceEntityType.UrlMapping], SquarespaceMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadMappingAsync(context, row, json));
    }

    /// <summary>
    /// Turns an absolute URL on the migrated site's own host into a site-relative path; any other value is returned unchanged.
    /// </summary>
    protected static string ToSitePath(MigrationContext context, string url)
    {
        // Blank values, values that are already site-relative and values that are not absolute
        // URIs are returned unchanged.
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith('/') || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;

        var host = SiteInfo.GetBareHost(url);
        // Both the detected site URL and the configured one count as the site's own host; blank
        // hosts are dropped after reduction to a bare host.
        var siteHosts = new[] { context.Site?.SiteUrl, context.Settings.SiteUrl }
            .Select(SiteInfo.GetBareHost)
            .Where(item => !string.IsNullOrEmpty(item));

        if (!siteHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
            return url;

        return uri.PathAndQuery;
    }

    protected async Task<LoadResult> LoadMappingAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var from = SquarespaceJson.Str(json, "from");
        // A mapping without a status code gets the recommended migration default.
        var statusCode = SquarespaceJson.Int(json, "statusCode") ?? SquarespaceMigrationDefaults.RecommendedMigrationStatusCode;
        var wildcard = SquarespaceJson.Bool(json, "isWildcard");

        if (string.IsNullOrWhiteSpace(from))
            return LoadResult.Skipped("No source path in mapping.");

        // Wildcard rules are checked by their source pattern instead of the raw from text. For
        // example, "/shop/item/" gives the segments ["shop", "item"].
        var segments = MigrationRedirectService.NormalizePath(
            wildcard ? SquarespaceJson.Str(json, "sourcePattern") : from).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        // A root path, or a path the store routes itself, is skipped so the redirect cannot take
        // over a live storefront route.
        if (segments.Length == 0 || _redirectService.IsNopRoute(segments))
            return LoadResult.Skipped("Mapping source is empty or owned by nopCommerce.");

        MigrationRedirect redirect;
        bool created;

        // Wildcard targets are stored as given: no host stripping, no entity resolution and no
        // product-tag slug freeing.
        if (wildcard)
        {
            (redirect, created) = await _redirectService.UpsertAsync(
                context.StoreId,
                from,
                SquarespaceJson.Str(json, "targetPattern"),
                RedirectKind.Wildcard, null, 0, statusCode,
                context.Run.Id, context.Settings.OverwriteExisting);
        }
        else
        {
            // An absolute target on the site's own host becomes a relative path, so it can be
            // resolved to an entity below.
            var target = ToSitePath(context, SquarespaceJson.Str(json, "to"));

            // Only site-relative targets are checked for self-redirects. A mapping from "/About"
            // to "/about" is skipped, because the normalized paths are compared ignoring case.
            if (string.Equals(MigrationRedirectService.NormalizePath(target), MigrationRedirectService.NormalizePath(from), StringComparison.OrdinalIgnoreCase) && target.StartsWith('/'))
                return LoadResult.Skipped("Mapping points back to the same path.");

            string entityName = null;
            var entityId = 0;

            if (target.StartsWith('/'))
            {
                // The query runs from the first '?' up to any '#'. For example,
                // "/shop?category=hats#top" parses to category=hats.
                var queryIndex = target.IndexOf('?');
                var query = queryIndex < 0 ? null : new QueryCollection(Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(
                    target[queryIndex..].Split('#')[0]));

                // When resolution succeeds, the redirect is tied to that entity and points at its
                // resolved URL; otherwise the literal target is kept with no entity.
                var resolved = await _redirectService.ResolvePatternAsync(context.StoreId, MigrationRedirectService.NormalizePath(target), query);
                if (resolved != null)
                {
                    entityName = resolved.Value.EntityName;
                    entityId = resolved.Value.EntityId;
                    target = resolved.Value.TargetUrl;
                }
            }

            (redirect, created) = await _redirectService.UpsertAsync(
                context.StoreId, from, target, RedirectKind.UrlMapping, entityName, entityId, statusCode,
                context.Run.Id, context.Settings.OverwriteExisting);

            // Runs only after a non-wildcard upsert, so a tag page on the same slug does not
            // shadow the new redirect.
            await FreeProductTagSlugAsync(context, from);
        }

        // The map entry links the row's source key to the redirect and records whether this run
        // created it.
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.UrlMapping, row.SourceKey, nameof(MigrationRedirect),
            redirect.Id, context.Run.Id, created, null, 0, null, null, row.Json);

        return created ? LoadResult.Inserted(redirect.Id) : LoadResult.Updated(redirect.Id);
    }

    /// <summary>
    /// Moves an active product tag off a single-segment slug that a mapped Squarespace URL now redirects,
    /// so the redirect is not shadowed by the tag's storefront page.
    /// </summary>
    /// <param name="from">The bare, host-less Squarespace-era URL being redirected.</param>
    protected async Task FreeProductTagSlugAsync(MigrationContext context, string from)
    {
        // Only single-segment sources qualify: "/hats" yields "hats", while "/shop/hats" returns
        // here.
        var segments = MigrationRedirectService.NormalizePath(from).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 1)
            return;

        var urlRecord = await _services.UrlRecordService.GetBySlugAsync(segments[0]);
        // Acts only on an active URL record whose entity name is ProductTag, compared
        // case-insensitively.
        if (urlRecord == null || !urlRecord.IsActive || !string.Equals(urlRecord.EntityName, "ProductTag", StringComparison.InvariantCultureIgnoreCase))
            return;

        var oldSlug = urlRecord.Slug;
        // Requests "<slug>-redirected", so "hats" asks for "hats-redirected". An empty or
        // unchanged result leaves the tag alone.
        var newSlug = await _services.UrlRecordService.ValidateSeNameAsync(urlRecord.EntityId, urlRecord.EntityName, $"{oldSlug}-redirected", null, true);
        if (string.IsNullOrEmpty(newSlug) || string.Equals(newSlug, oldSlug, StringComparison.OrdinalIgnoreCase))
            return;

        urlRecord.Slug = newSlug;
        // The tag's record is updated in place, which moves its page off the old slug so the
        // redirect can answer there.
        await _services.UrlRecordService.UpdateUrlRecordAsync(urlRecord);
        await WarnAsync(context,
            $"Storefront URL /{oldSlug} freed from the Squarespace page for {from}, which now redirects there; page URL is now /{newSlug}.",
            SquarespaceEntityType.UrlMapping, null, urlRecord.EntityId);
    }

    /// <summary>
    /// Adds a redirect from each migrated entity's Squarespace path to its current storefront path,
    /// where the two differ.
    /// </summary>
    protected async Task<int> AddEntityRowsAsync(MigrationContext context, SquarespaceEntityType[] entityTypes,
        RedirectKind kind, string entityName)
    {
        var created = 0;
        // Paging is keyed on map Id; each batch starts after the last map of the previous one.
        var afterId = 0;

        while (true)
        {
            await CheckRequestsAsync(context);
            var maps = await _services.MapService.GetForUndoAsync(0, context.StoreId, entityTypes, afterId, SquarespaceMigrationDefaults.LoadBatchDefault);
            // An empty batch ends the loop.
            if (!maps.Any())
                break;

            // Filtering happens after the fetch, so maps for other entity names still move afterId
            // forward.
            foreach (var map in maps.Where(map => map.NopEntityName == entityName && map.NopEntityId > 0 && !string.IsNullOrEmpty(map.SourcePath)))
            {
                // The entity's current path, not the one seeded at import.
                var live = await _redirectService.GetEntityPathAsync(entityName, map.NopEntityId);
                // No redirect is added when the entity has no live path or its path is unchanged,
                // compared ignoring case.
                if (string.IsNullOrEmpty(live) || string.Equals(live, map.SourcePath, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Status code 0 and no overwrite: existing redirects are kept, and only newly
                // created rules are counted.
                var (_, isNew) = await _redirectService.UpsertAsync(
                    context.StoreId, map.SourcePath, live, kind, entityName, map.NopEntityId, 0,
                    context.Run.Id, false);

                if (isNew)
                    created++;
            }

            afterId = maps[^1].Id;

            // A heartbeat is sent only when the interval since the last one has passed, not after
            // every batch.
            if (DateTime.UtcNow - context.LastHeartbeatUtc > SquarespaceMigrationDefaults.HeartbeatInterval)
                await HeartbeatAsync(context);
        }

        return created;
    }

    public override async Task PostLoadAsync(MigrationContext context)
    {
        // A dry run writes no redirects, sets no step message and logs nothing here.
        if (context.IsDryRun)
            return;

        var created = 0;

        foreach (var (path, target) in MigrationRedirectService.FixedPaths)
        {
            // A conditional path only gets its redirect where no migrated page already owns that slug.
            if (MigrationRedirectService.ConditionalFixedPaths.Contains(path)
                && (await _services.MapService.GetBySlugAsync(context.StoreId, SquarespaceEntityType.StorePage, path.Trim('/'))
                    ?? await _services.MapService.GetBySlugAsync(context.StoreId, SquarespaceEntityType.Page, path.Trim('/'))) != null)
                continue;

            var (_, isNew) = await _redirectService.UpsertAsync(context.StoreId, path, target,
                RedirectKind.Manual, null, 0, 0, context.Run.Id, false);
            if (isNew)
                created++;
        }

        // The blog's old Squarespace slug redirects to "/news", without overwriting an existing
        // rule.
        var blog = await _services.MapService.GetAsync(context.StoreId, PostMigrator.BlogKey);
        if (!string.IsNullOrEmpty(blog?.Slug))
        {
            var (_, isNew) = await _redirectService.UpsertAsync(context.StoreId, "/" + blog.Slug, "/news",
                RedirectKind.Blog, null, 0, 0, context.Run.Id, false);
            if (isNew)
                created++;
        }

        // Pages map to Topic and posts to BlogPost. Categories and products are added only when
        // the product-redirect setting is on.
        created += await AddEntityRowsAsync(context, [SquarespaceEntityType.Page], RedirectKind.Page, "Topic");
        created += await AddEntityRowsAsync(context, [SquarespaceEntityType.Post], RedirectKind.Post, "BlogPost");
        if (context.Settings.MaterializeProductRedirects)
        {
            created += await AddEntityRowsAsync(context, [SquarespaceEntityType.StorePage, SquarespaceEntityType.CsvCategory], RedirectKind.Category, "Category");
            created += await AddEntityRowsAsync(context, [SquarespaceEntityType.Product], RedirectKind.Product, "Product");
        }

        // Anything already answered from this cache (a wildcard miss, a target that did not yet
        // exist) must not miss the rules created just now.
        await _redirectService.ClearCacheAsync();

        // The message is pluralized by count: 1 gives "1 redirect created.", and 0 gives "0
        // redirects created."
        context.Step.Message = $"{created} redirect{(created == 1 ? "" : "s")} created.";
        await SaveStepAsync(context);
        await LogAsync(context, MigrationLogLevel.Info, context.Step.Message);
    }
}
