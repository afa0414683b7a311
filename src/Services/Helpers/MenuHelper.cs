using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Menus;
using Nop.Services.Catalog;
using Nop.Services.Menus;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;

/// <summary>
/// Represents the menu helper
/// </summary>
public partial class MenuHelper
{
    #region Constants

    protected const string PublishedBeforeKey = "publishedBefore";
    protected const string LastBeforeKey = "lastBefore";
    protected const string PublishedAfterKey = "publishedAfter";

    #endregion

    #region Fields

    protected readonly ICategoryService _categoryService;
    protected readonly IMenuService _menuService;
    protected readonly MigrationMapService _mapService;

    #endregion

    #region Ctor

    public MenuHelper(ICategoryService categoryService,
        IMenuService menuService,
        MigrationMapService mapService)
    {
        _categoryService = categoryService;
        _menuService = menuService;
        _mapService = mapService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns a value indicating whether the store has no categories other than the ones this plugin created
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <returns>True when the store contains no foreign categories</returns>
    public virtual async Task<bool> IsEmptyStoreAsync(int storeId)
    {
        var pages = await _mapService.GetByTypeAsync(storeId, SquarespaceEntityType.StorePage);
        var csvCategories = await _mapService.GetByTypeAsync(storeId, SquarespaceEntityType.CsvCategory);
        var importedIds = pages.Concat(csvCategories)
            .Where(map => map.CreatedByPlugin && map.NopEntityName == nameof(Category))
            .Select(map => map.NopEntityId)
            .ToHashSet();
        var categories = await _categoryService.GetAllCategoriesAsync(0, true);
        return categories.All(category => importedIds.Contains(category.Id));
    }

    /// <summary>
    /// Returns the menus of a store split between the menus this plugin created and the rest
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <param name="menuType">Menu type</param>
    /// <returns>Non-imported and imported menus</returns>
    public virtual async Task<(IList<Menu> NotImported, IList<Menu> Imported)> GetMenusAsync(int storeId, MenuType menuType)
    {
        var maps = await _mapService.GetByTypeAsync(storeId, SquarespaceEntityType.NopMenu);
        var importedIds = maps
            .Where(map => map.CreatedByPlugin && map.NopEntityName == nameof(Menu))
            .Select(map => map.NopEntityId)
            .ToHashSet();
        var menus = await _menuService.GetAllMenusAsync(menuType, 0, true);
        return (menus.Where(menu => !importedIds.Contains(menu.Id)).ToList(),
            menus.Where(menu => importedIds.Contains(menu.Id)).ToList());
    }

    /// <summary>
    /// Publishes or unpublishes a single menu, remembering its original state and revalidating it against the published value saved by the last run
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <param name="runId">Import run identifier</param>
    /// <param name="menu">Menu</param>
    /// <param name="published">New state</param>
    /// <returns>True when the menu was changed; false when it diverged since the last run or already has that state</returns>
    public virtual async Task<bool> SetPublishedAsync(int storeId, int runId, Menu menu, bool published)
    {
        var gid = SquarespaceKey.For(nameof(Menu), menu.Id.ToString(CultureInfo.InvariantCulture));
        var map = await _mapService.GetAsync(storeId, gid);
        var extra = (string.IsNullOrEmpty(map?.ExtraJson) ? null : JsonNode.Parse(map.ExtraJson) as JsonObject) ?? new JsonObject();
        if (extra[PublishedAfterKey] is JsonValue publishedAfter && publishedAfter.GetValue<bool>() != menu.Published)
            return false;
        if (menu.Published == published)
            return false;
        extra[PublishedBeforeKey] ??= menu.Published;
        if (map?.RunId != runId)
            extra[LastBeforeKey] = menu.Published;
        extra[PublishedAfterKey] = published;
        menu.Published = published;
        await _menuService.UpdateMenuAsync(menu);
        await _mapService.SaveAsync(storeId, SquarespaceEntityType.NopMenu, gid, nameof(Menu), menu.Id, runId, false, extraJson: extra.ToJsonString());
        return true;
    }

    /// <summary>
    /// Restores a menu to the state it had before this plugin changed it
    /// </summary>
    /// <param name="map">Mapping record</param>
    /// <param name="beforeRun">True to restore the state before this run; false to restore the state before the first one</param>
    /// <returns>True when the menu was restored</returns>
    public virtual async Task<bool> RestoreAsync(MigrationMap map, bool beforeRun)
    {
        if (map.CreatedByPlugin || map.NopEntityName != nameof(Menu) || string.IsNullOrEmpty(map.ExtraJson))
            return false;
        var value = (JsonNode.Parse(map.ExtraJson) as JsonObject)?[beforeRun ? LastBeforeKey : PublishedBeforeKey];
        if (value is not JsonValue published)
            return false;
        var menu = await _menuService.GetMenuByIdAsync(map.NopEntityId);
        if (menu == null || menu.Deleted)
            return false;
        menu.Published = published.GetValue<bool>();
        await _menuService.UpdateMenuAsync(menu);
        return true;
    }

    #endregion
}
