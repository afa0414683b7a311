/*
 * Removes every migration redirect, then clears data left by imported pages and menus, working
 * through the Page and NopMenu maps in id order. Each entity's work is wrapped in TryAsync with a
 * label naming it, and CheckRequestsAsync is awaited before each one.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.ExportImport;
using Nop.Services.Media;
using Nop.Services.Seo;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

public partial class MigrationClearService
{
    public async Task ClearRedirectsAndMenusAsync(MigrationContext context)
    {
        // No predicate is given, so all MigrationRedirect rows go. The redirect cache is cleared
        // afterwards so old redirects are not served from it.
        await DeleteWhereAsync<MigrationRedirect>(context, "redirects", null, null, null);
        await _redirectService.ClearCacheAsync();

        var typeIds = new[] { (int)SquarespaceEntityType.Page, (int)SquarespaceEntityType.NopMenu };

        // Both map types are loaded in one query and split below with in-memory filters.
        var maps = await _dataProvider.GetTable<MigrationMap>()
            .Where(map => typeIds.Contains(map.EntityTypeId))
            .OrderBy(map => map.Id)
            .ToListAsync();

        foreach (var map in maps.Where(map => map.EntityTypeId == (int)SquarespaceEntityType.Page))
        {
            await CheckRequestsAsync(context);
            await TryAsync(context, $"URL record {map.NopEntityId}", async () =>
            {
                // Page slugs are matched under SquarespaceMigrationDefaults.ProductEntityName, not
                // under the topic or page name.
                await _dataProvider.BulkDeleteAsync<UrlRecord>(
                    record => record.EntityId == map.NopEntityId && record.EntityName == SquarespaceMigrationDefaults.ProductEntityName);
            });
        }

        // Afterwards, Product slug, locale, store and ACL rows whose product no longer exists are
        // removed.
        await TryAsync(context, "static URL records", async () => await DeleteOrphanedRecordsAsync<Nop.Core.Domain.Catalog.Product>(context));

        // The sort key is 0 for other maps and 1 for MenuItem maps, so menus are handled before
        // menu items. Because LINQ OrderBy is stable, id order is kept within each group: a Menu
        // map with id 5 comes before a MenuItem map with id 3.
        foreach (var map in maps.Where(map => map.EntityTypeId == (int)SquarespaceEntityType.NopMenu)
            .OrderBy(map => map.NopEntityName == nameof(MenuItem) ? 1 : 0))
        {
            await CheckRequestsAsync(context);
            await TryAsync(context, $"menu entity {map.NopEntityId}", async () =>
            {
                // A map that RestoreAsync restores is counted as updated, and nothing is deleted
                // for it.
                if (await _menuHelper.RestoreAsync(map, false))
                {
                    context.Step.Updated++;
                    return;
                }

                if (map.NopEntityName == nameof(MenuItem))
                {
                    var menuItemId = map.NopEntityId;
                    var menuItem = await _dataProvider.GetTable<MenuItem>()
                        .FirstOrDefaultAsync(item => item.Id == menuItemId);
                    if (menuItem is not null)
                    {
                        await _menuService.DeleteMenuItemAsync(menuItem);
                        Count("menu item deleted", 1);
                    }

                    return;
                }

                // A menu that was not created by the plugin and could not be restored is left in
                // place.
                if (map.NopEntityName == nameof(Menu) && map.CreatedByPlugin)
                {
                    var menuId = map.NopEntityId;
                    // BulkDeleteAsync returns the number of rows removed, so a menu that is
                    // already gone counts 0.
                    var deleted = await _dataProvider.BulkDeleteAsync<Menu>(menu => menu.Id == menuId);
                    Count("menu deleted", deleted);
                }
            });
        }
    }
}
