/*
 * Turns Squarespace store pages, and collection paths derived from an uploaded products CSV, into
 * nopCommerce categories over three phases that the base class drives: extract, load and
 * post-load. ExtractAsync stages one row per store page and one per distinct CSV path level. Each
 * CSV row gets a sort order of depth * 100000 + sequence. LoadAsync sends each row to
 * LoadStorePageAsync or LoadCsvCategoryAsync. Both reuse a mapped or slug-matched category or
 * create one, then write the slug, store mapping and a map entry with a content hash so unchanged
 * rows can be skipped later. CSV levels find their parent through map entries written for earlier
 * rows, and PostLoadAsync may then publish the Categories menu.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Menus;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Squarespace store-page collections - and, when the export includes product CSVs, their inferred multi-level collections - into nopCommerce catalog categories arranged in a tree under the configured parent category, each with an SEO slug matching its original URL; also publishes the dedicated Categories menu for the migrated store pages
/// </summary>
public class CategoryMigrator : EntityMigratorBase
{
    #region Fields

    /// <summary>
    /// Supplies the default page size and page size options given to newly created categories.
    /// </summary>
    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ICategoryTemplateService _categoryTemplateService;
    /// <summary>
    /// Used only after loading, to publish or unpublish the store's main menus.
    /// </summary>
    protected readonly Helpers.MenuHelper _menuHelper;

    #endregion

    #region Ctor

    public CategoryMigrator(MigrationServices services,
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ICategoryTemplateService categoryTemplateService,
        Helpers.MenuHelper menuHelper) : base(services)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _categoryTemplateService = categoryTemplateService;
        _menuHelper = menuHelper;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Extracts a comparable slug for a store page, considering its url slug and full url
    /// </summary>
    /// <param name="storePage">The Squarespace store page</param>
    /// <returns>The lower-cased slug; <c>null</c> when unavailable</returns>
    public static string? GetStorePageSlug(JsonElement storePage)
    {
        // Any of these keys can supply the value, so a full URL and a bare slug are both handled
        // below.
        var url = SquarespaceJson.StrAny(storePage, "urlSlug", "fullUrl", "url", "slug");
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // An absolute URL is reduced to its path and anything else is used as is. For example,
        // "/shop/tea/" trims to "shop/tea" and yields "tea".
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
        // Splitting an empty string yields one empty element, so a path of "/" gives an empty slug
        // rather than null.
        var lastSegment = path.Trim('/').Split('/').LastOrDefault();

        return lastSegment?.ToLowerInvariant();
    }

    /// <summary>
    /// Derives a name from a slug
    /// </summary>
    /// <param name="slug">The slug</param>
    /// <returns>The display name</returns>
    public static string NameFromSlug(string? slug)
    {
        // Hyphens and underscores become spaces after unescaping. For example, "green-tea_blends"
        // becomes "green tea blends" and then "Green Tea Blends".
        var name = Uri.UnescapeDataString(slug ?? string.Empty)
            .Replace('-', ' ').Replace('_', ' ').Trim();

        // Falls back to the raw slug when nothing is left after cleaning. ToTitleCase leaves words
        // that are entirely upper case unchanged.
        return string.IsNullOrEmpty(name) ? slug! : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name);
    }

    /// <summary>
    /// Creates the initial state of a new category
    /// </summary>
    /// <returns>The new category</returns>
    protected async Task<Category> NewCategoryAsync()
    {
        // The first category template is used, and the ID falls back to 0 when no template exists.
        var template = (await _categoryTemplateService.GetAllCategoryTemplatesAsync()).FirstOrDefault();

        return new Category
        {
            CategoryTemplateId = template?.Id ?? 0,
            PageSize = _catalogSettings.DefaultCategoryPageSize > 0 ? _catalogSettings.DefaultCategoryPageSize : 6,
            AllowCustomersToSelectPageSize = true,
            PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultCategoryPageSizeOptions)
                ? CatalogSettingsDefaults.DefaultCategoryPageSizeOptions : _catalogSettings.DefaultCategoryPageSizeOptions,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Finds a pre-existing category by slug
    /// </summary>
    /// <param name="slug">The slug</param>
    /// <returns>The category; <c>null</c> when not found</returns>
    protected async Task<Category?> FindBySlugAsync(string? slug)
    {
        // A blank slug can never match, so the lookup is skipped.
        if (string.IsNullOrWhiteSpace(slug))
            return null;

        // The slug is decoded, trimmed and lower-cased to match the form in which slugs are
        // stored.
        var urlRecord = await _services.UrlRecordService.GetBySlugAsync(
            SlugHelper.DecodeSlug(slug.Trim()).ToLowerInvariant());

        // A URL record that belongs to another entity type, such as a product with the same slug,
        // is not a match.
        if (urlRecord is null || urlRecord.EntityName != nameof(Category))
            return null;

        var category = await _categoryService.GetCategoryByIdAsync(urlRecord.EntityId);
        return category is null || category.Deleted ? null : category;
    }

    /// <summary>
    /// Determines whether assigning a parent category creates a cycle in the category hierarchy
    /// </summary>
    /// <param name="categoryId">The category being edited (0 for a new category)</param>
    /// <param name="parentId">The parent category being assigned</param>
    /// <returns>True when the assignment creates a cycle</returns>
    protected async Task<bool> CreatesLoopAsync(int categoryId, int parentId)
    {
        // A category that is not yet saved has no descendants, so no parent can form a cycle with
        // it.
        if (categoryId == 0)
            return false;

        // Walks up the ancestors of the proposed parent. For example, for category 5 with proposed
        // parent 9, where 9's parent is 5, the second pass sees 5 and returns true.
        var seen = new HashSet<int>();
        // The seen set stops the walk if the existing chain already loops. In that case the loop
        // ends with parentId still positive, and the result is true.
        while (parentId > 0 && seen.Add(parentId))
        {
            if (parentId == categoryId)
                return true;

            // A missing ancestor ends the walk at 0, which counts as no cycle.
            parentId = (await _categoryService.GetCategoryByIdAsync(parentId))?.ParentCategoryId ?? 0;
        }

        return parentId > 0;
    }

    /// <summary>
    /// Loads a converted store page into a nopCommerce category with an SEO slug matching the original url
    /// </summary>
    /// <param name="context">Execution context</param>
    /// <param name="row">The staged Squarespace store page</param>
    /// <param name="json">The store page JSON</param>
    /// <returns>The load outcome</returns>
    protected async Task<LoadResult> LoadStorePageAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        var slug = GetStorePageSlug(json);
        // The name comes from the single-line title, then the slug, then the source key, and is
        // capped at 400 characters.
        var name = CommonHelper.EnsureMaximumLength(
            Helpers.HtmlHelper.SingleLine(SquarespaceJson.Str(json, "title")) ?? slug ?? row.SourceKey, 400)!;

        // A page without an isEnabled value is treated as enabled.
        var isEnabled = SquarespaceJson.Bool(json, "isEnabled", true);
        // A hash of the raw staged JSON, stored in the map so that ShouldUpdate can detect
        // unchanged content on later runs.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var category = map is null ? null : await _categoryService.GetCategoryByIdAsync(map.NopEntityId);
        // A mapped category that was soft-deleted counts as absent, so a fresh category is
        // created.
        if (category?.Deleted == true)
            category = null;

        // A row that ShouldUpdate declines is skipped, and the category it is already mapped to is
        // reported.
        if (category is not null && !ShouldUpdate(context, map, null, hash))
            return LoadResult.Skipped(null, category.Id);

        // Without a map entry the category is assumed to be one the plugin will create.
        var createdByPlugin = map?.CreatedByPlugin ?? true;

        // Slug matching happens only when no mapped category exists. A matched category is marked
        // as not plugin-created, so its name is left as it is.
        if (category is null && settings.MatchExistingCategoriesBySlug)
        {
            category = await FindBySlugAsync(slug);
            if (category is not null)
            {
                createdByPlugin = false;

                await LogAsync(context, MigrationLogLevel.Info,
                    $"Store page '{name}' matched existing category {category.Name}",
                    entityType: SquarespaceEntityType.StorePage, sourceKey: row.SourceKey, nopEntityId: category.Id);
            }
        }

        var isNew = category is null;
        // A newly created category is always plugin-created, even if the map said otherwise.
        if (isNew)
            createdByPlugin = true;

        category ??= await NewCategoryAsync();

        // Placement, order, published state and store limiting are written only for new categories
        // or when overwriting is enabled, so admin edits otherwise survive.
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            // A negative configured parent is clamped to 0, which places the category at the root.
            var parentId = Math.Max(0, settings.CategoriesParentCategoryId);

            // When the parent would form a cycle, a warning is logged and the current parent is
            // kept.
            if (await CreatesLoopAsync(category.Id, parentId))
                await WarnAsync(context,
                    $"Store page '{name}' could not be placed under its configured parent category because that would create a cycle in the category hierarchy.",
                    entityType: SquarespaceEntityType.StorePage, sourceKey: row.SourceKey, nopEntityId: category.Id);
            else
                category.ParentCategoryId = parentId;

            category.DisplayOrder = row.SortOrder;
            category.Published = isEnabled;
            category.LimitedToStores = settings.LimitToTargetStore;
        }

        // Names of categories adopted by slug matching are never overwritten.
        if (isNew || createdByPlugin)
        {
            category.Name = name;
            category.MetaTitle = name;
        }

        category.UpdatedOnUtc = DateTime.UtcNow;

        if (isNew)
        {
            // The map entry is written right after insert with an empty hash, linking the new ID
            // to the source key before the slug and store mapping steps run. The save at the end
            // replaces the empty hash.
            await _categoryService.InsertCategoryAsync(category);

            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.StorePage, row.SourceKey,
                nameof(Category), category.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, 0, null, string.Empty);
        }
        else
        {
            await _categoryService.UpdateCategoryAsync(category);
        }

        // The slug is assigned for new categories, when overwriting, or when the category has no
        // active slug for language 0.
        if (isNew || settings.OverwriteAdminEditableFields
            || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(category.Id, nameof(Category), 0)))
        {
            await _services.SlugHelper.EnsureSlugAsync(category, slug, name);
        }

        await SaveStoreMappingAsync(context, category);

        // A disabled page is still imported, as an unpublished category, and this is logged for
        // the operator.
        if (!isEnabled)
            await LogAsync(context, MigrationLogLevel.Info,
                $"Store page '{name}' is disabled in Squarespace and was imported as an unpublished category.",
                entityType: SquarespaceEntityType.StorePage, sourceKey: row.SourceKey, nopEntityId: category.Id);

        var meta = new JsonObject { ["title"] = name, ["enabled"] = isEnabled };

        // The final save stores the content hash, the title and enabled metadata, and the original
        // path "/slug", or null when there is no slug.
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.StorePage, row.SourceKey, nameof(Category),
            category.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, 0, null, hash, meta.ToJsonString(),
            string.IsNullOrEmpty(slug) ? null : $"/{slug}");

        return isNew ? LoadResult.Inserted(category.Id) : LoadResult.Updated(category.Id);
    }

    /// <summary>
    /// Loads an inferred product collection into a nopCommerce category under its parent collection, store page or the configured parent category
    /// </summary>
    /// <param name="context">Execution context</param>
    /// <param name="row">The staged collection</param>
    /// <param name="json">The collection JSON</param>
    /// <returns>The load outcome</returns>
    protected async Task<LoadResult> LoadCsvCategoryAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        // The page URL names the store page that owns this collection. An empty value means the
        // collection has no owning page.
        var storePath = SquarespaceJson.Str(json, "pageUrl") ?? string.Empty;
        var csvPath = SquarespaceJson.Str(json, "categoryPath");
        var parentPath = SquarespaceJson.Str(json, "parentPath");
        // Without an explicit slug, the last path segment is used. For example, "/tea/green" gives
        // "green" and the name "Green".
        var slug = SquarespaceJson.Str(json, "urlSlug") ?? csvPath?.Trim('/').Split('/').Last();
        var name = CommonHelper.EnsureMaximumLength(NameFromSlug(slug), 400)!;

        int parentId;
        // Nested levels find their parent through the map key that ExtractAsync built from page
        // URL plus parent path. This works only if the parent row was already loaded.
        if (!string.IsNullOrEmpty(parentPath))
        {
            parentId = await _services.MapService.GetNopIdAsync(context.StoreId,
                SquarespaceKey.StagingKey(SquarespaceKey.For("csvCategory", storePath + parentPath)));
        }
        else
        {
            // Top-level levels hang under the store page category, found through the slug stored
            // in its map entry.
            var storePageMap = string.IsNullOrEmpty(storePath)
                ? null
                : await _services.MapService.GetBySlugAsync(context.StoreId, SquarespaceEntityType.StorePage, storePath);
            parentId = storePageMap?.NopEntityName == nameof(Category) ? storePageMap.NopEntityId : 0;

            if (parentId == 0)
            {
                // The warning is logged once per store path, not once per collection.
                await WarnOnceAsync(context, $"hierarchy-parent-missing:{storePath}",
                    $"Collection references parent path '{(string.IsNullOrEmpty(storePath) ? "(none)" : storePath)}', which did not migrate as a parent; it was loaded top-level.");
            }
        }
        // With no resolved parent, the configured parent category is used, clamped to the root.
        if (parentId == 0)
            parentId = Math.Max(0, settings.CategoriesParentCategoryId);

        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var category = map is null ? null : await _categoryService.GetCategoryByIdAsync(map.NopEntityId);
        if (category?.Deleted == true)
            category = null;

        if (category is not null && !ShouldUpdate(context, map, null, hash))
            return LoadResult.Skipped(null, category.Id);

        var createdByPlugin = map?.CreatedByPlugin ?? true;

        // Tries the bare slug first and then the page-qualified slug that might have been assigned
        // on an earlier run.
        if (category is null && settings.MatchExistingCategoriesBySlug)
        {
            category = await FindBySlugAsync(slug);
            if (category is null)
                category = await FindBySlugAsync($"{storePath}/{slug}");

            // A match is kept only if it already sits under the same parent and this row has no
            // map entry. Otherwise a same-named collection under another parent would be taken
            // over.
            if (category?.ParentCategoryId == parentId && map is null)
            {
                createdByPlugin = false;
            }
            else
            {
                category = null;
            }
        }

        var isNew = category is null;
        if (isNew)
            createdByPlugin = true;

        category ??= await NewCategoryAsync();

        if (isNew || settings.OverwriteAdminEditableFields)
        {
            if (await CreatesLoopAsync(category.Id, parentId))
                await WarnAsync(context,
                    $"Collection '{name}' could not be placed under its parent category because that would create a cycle in the category hierarchy.",
                    entityType: SquarespaceEntityType.CsvCategory, sourceKey: row.SourceKey, nopEntityId: category.Id);
            else
                category.ParentCategoryId = parentId;

            // For example, a depth-2 row with sequence 37 has sort order 200037 and gets display
            // order 37.
            category.DisplayOrder = row.SortOrder % 100000; // sorts within a parent, by catalog order (see ExtractAsync)
            // CSV collections carry no enabled flag, so they are always published.
            category.Published = true;
            category.LimitedToStores = settings.LimitToTargetStore;
        }

        if (isNew || createdByPlugin)
        {
            category.Name = name;
            category.MetaTitle = name;
        }

        category.UpdatedOnUtc = DateTime.UtcNow;

        if (isNew)
        {
            await _categoryService.InsertCategoryAsync(category);

            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.CsvCategory, row.SourceKey,
                nameof(Category), category.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, 0, null, string.Empty);
        }
        else
        {
            await _categoryService.UpdateCategoryAsync(category);
        }

        if (isNew || settings.OverwriteAdminEditableFields
            || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(category.Id, nameof(Category), 0)))
        {
            // A slug already used by another entity is qualified with the store page path instead
            var urlRecord = await _services.UrlRecordService.GetBySlugAsync(slug?.ToLowerInvariant() ?? string.Empty);
            // For example, if "green" is already used by a product and the page is "shop", the
            // category gets "shop/green". Without a page URL the plain slug is kept.
            var assignedSlug = urlRecord is not null && (urlRecord.EntityName != nameof(Category) || urlRecord.EntityId != category.Id)
                && !string.IsNullOrEmpty(storePath) ? $"{storePath}/{slug}" : slug;
            await _services.SlugHelper.EnsureSlugAsync(category, assignedSlug, name);
        }

        await SaveStoreMappingAsync(context, category);

        var meta = new JsonObject { ["pageUrl"] = storePath, ["categoryPath"] = csvPath };

        // The resolved parent ID is stored with the map entry. The original path joins the page
        // URL and category path, for example "/shop/tea/green", and is normalized.
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.CsvCategory, row.SourceKey, nameof(Category),
            category.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, parentId, null, hash, meta.ToJsonString(),
            MigrationRedirectService.NormalizePath(string.IsNullOrEmpty(storePath) ? csvPath : $"/{storePath}{csvPath}"));

        return isNew ? LoadResult.Inserted(category.Id) : LoadResult.Updated(category.Id);
    }

    /// <summary>
    /// Publishes the migrated store pages to the dedicated Categories menu, per store, when it is still empty
    /// </summary>
    /// <param name="context">Execution context</param>
    /// <returns>The task</returns>
    protected async Task PublishCategoriesMenuAsync(MigrationContext context)
    {
        // Nothing happens when no row of this step succeeded or when the menu helper does not
        // report the store as empty.
        if (context.Step.Succeeded == 0 || !await _menuHelper.IsEmptyStoreAsync(context.StoreId))
            return;

        // Only main menus that were not imported are considered.
        var nopMenus = (await _menuHelper.GetMenusAsync(context.StoreId, MenuType.Main)).NotImported;
        var categoriesMenu = nopMenus.FirstOrDefault(menu => menu.DisplayAllCategories);
        // Stops when no menu lists all categories or when publishing it did not succeed.
        if (categoriesMenu is null || !await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, categoriesMenu, true))
            return;

        await LogAsync(context, MigrationLogLevel.Info,
            $"Menu '{categoriesMenu.Name}' and its items were published to list the migrated store page collections; it can be repurposed later with no data loss.",
            entityType: SquarespaceEntityType.NopMenu, nopEntityId: categoriesMenu.Id);

        // The other published main menus are unpublished, so the Categories menu is the one shown.
        foreach (var menu in nopMenus.Where(menu => menu.Id != categoriesMenu.Id && menu.Published))
            if (await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, menu, false))
                await LogAsync(context, MigrationLogLevel.Info,
                    $"Menu '{menu.Name}' and its items were unpublished so that '{categoriesMenu.Name}' lists the migrated categories.",
                    entityType: SquarespaceEntityType.NopMenu, nopEntityId: menu.Id);
    }

    #endregion

    #region Properties

    public override MigrationStepType StepType => MigrationStepType.Categories;

    #endregion

    #region Methods

    /// <summary>
    /// Extracts store pages and, when available, product CSV collections
    /// </summary>
    /// <param name="context">Execution context</param>
    /// <returns>The task</returns>
    public override async Task ExtractAsync(MigrationContext context)
    {
        // The extract is framed by BeginExtractAsync and EndExtractAsync, and the row count is
        // passed to the end call.
        await BeginExtractAsync(context);

        // Rows staged earlier for this run and step are removed so that re-extracting does not
        // duplicate them.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        var pages = await _services.PagedReader.ReadAllAsync(context.Settings, SquarespaceEndpoints.StorePages,
            null, SquarespaceEndpoints.StorePagesList, context.CancellationToken);

        // The list position becomes the store page's sort order. Pages without an ID produce the
        // same key as an empty ID and are dropped.
        var rows = pages
            .Select((page, index) => NewRow(context, SquarespaceEntityType.StorePage,
                SquarespaceKey.For("storePage", SquarespaceJson.Str(page, "id")), null, index, page.GetRawText()))
            .Where(row => row.SourceKey != SquarespaceKey.For("storePage", string.Empty))
            .ToList();

        // A products CSV that cannot be read only produces a warning; store pages are still
        // staged.
        if (context.Settings.ImportCsvCategories)
        {
            CsvCatalog? csv = null;
            try
            {
                csv = _services.UploadedFileService.ReadProductsCsv(context.StoreId);
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException)
            {
                await WarnAsync(context, $"The products CSV could not be read ({exception.Message}) and was not used to derive categories.");
            }

            // The CSV, or null on failure, is kept on the shared context together with the flag
            // that a read was attempted.
            context.Csv = csv;
            context.CsvRead = true;

            if (csv is not null)
            {
                // Keyed by page URL plus level path with ordinal sorting, so prefixes shared by
                // many products are staged once. For example, "/tea/green" under "shop" adds
                // "shop/tea" at depth 1 with no parent and "shop/tea/green" at depth 2 with parent
                // "/tea".
                var levels = new SortedDictionary<string, (string PageUrl, string CategoryPath, string? ParentPath, string Segment, int Depth)>(StringComparer.Ordinal);

                foreach (var (pageUrl, categoryPath) in csv.Categories)
                {
                    // Empty segments from doubled or trailing slashes are dropped.
                    var segments = categoryPath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

                    for (var depth = 1; depth <= segments.Length; depth++)
                    {
                        var level = $"/{string.Join('/', segments.Take(depth))}";
                        var parent = depth > 1 ? $"/{string.Join('/', segments.Take(depth - 1))}" : null;

                        // TryAdd keeps the first tuple for a key, so repeated paths add nothing.
                        levels.TryAdd(pageUrl + level, (pageUrl, level, parent, segments[depth - 1], depth));
                    }
                }

                var order = 0;

                // Ordering by depth, then page URL, then path gives a stable sequence. The counter
                // runs across all depths and is added to depth * 100000.
                foreach (var level in levels.Values.OrderBy(level => level.Depth).ThenBy(level => level.PageUrl, StringComparer.Ordinal).ThenBy(level => level.CategoryPath, StringComparer.Ordinal))
                {
                    var meta = new JsonObject
                    {
                        ["pageUrl"] = level.PageUrl,
                        ["categoryPath"] = level.CategoryPath,
                        ["parentPath"] = level.ParentPath,
                        ["urlSlug"] = level.Segment
                    };

                    // Grouping by catalog depth lets parents load before their children, so each level can
                    // resolve its parent category already migrated; within a depth, ranged by catalog order.
                    rows.Add(NewRow(context, SquarespaceEntityType.CsvCategory, SquarespaceKey.For("csvCategory", level.PageUrl + level.CategoryPath),
                        null, level.Depth * 100000 + order++, meta.ToJsonString()));
                }

                await LogAsync(context, MigrationLogLevel.Info,
                    $"Derived {levels.Count} categories from {csv.Products.Count} product rows.");
            }
        }

        await StoreRowsAsync(context, rows, false);
        await EndExtractAsync(context, rows.Count);
    }

    /// <summary>
    /// Loads the extracted categories - store pages and inferred product collections
    /// </summary>
    /// <param name="context">Execution context</param>
    /// <returns>The task</returns>
    public override async Task LoadAsync(MigrationContext context)
    {
        // Both row types go through one batched load, and the row type selects the handler. Parent
        // resolution in LoadCsvCategoryAsync depends on the sort orders assigned in ExtractAsync.
        await LoadRootsAsync(context, [SquarespaceEntityType.StorePage, SquarespaceEntityType.CsvCategory],
            SquarespaceMigrationDefaults.LoadBatchDefault, null, (row, json) =>
                row.EntityType == SquarespaceEntityType.StorePage ? LoadStorePageAsync(context, row, json) : LoadCsvCategoryAsync(context, row, json));
    }

    /// <summary>
    /// Publishes the migrated store page collections to a dedicated Categories menu
    /// </summary>
    /// <param name="context">Execution context</param>
    /// <returns>The task</returns>
    public override async Task PostLoadAsync(MigrationContext context)
    {
        // A dry run changes no menus.
        if (context.IsDryRun)
            return;

        await PublishCategoriesMenuAsync(context);
    }

    #endregion
}
