/*
 * Deletes menu items that point at a category, manufacturer, product, vendor or topic which no
 * longer exists. Each item goes through the menu service one at a time and is counted under
 * "MenuItem".
 */
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Vendors;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
public partial class MigrationClearService
{
    public async Task ClearMenuItemsWithoutEntityAsync()
    {
        var categories = _dataProvider.GetTable<Nop.Core.Domain.Catalog.Category>();
        var manufacturers = _dataProvider.GetTable<Nop.Core.Domain.Catalog.Manufacturer>();
        var products = _dataProvider.GetTable<Nop.Core.Domain.Catalog.Product>();
        var vendors = _dataProvider.GetTable<Vendor>();
        var topics = _dataProvider.GetTable<Nop.Core.Domain.Topics.Topic>();

        // The enum values are cast to int before the query, so the SQL compares MenuItemTypeId
        // against plain integers.
        var categoryType = (int)MenuItemType.Category;
        var manufacturerType = (int)MenuItemType.Manufacturer;
        var productType = (int)MenuItemType.Product;
        var vendorType = (int)MenuItemType.Vendor;
        var topicType = (int)MenuItemType.Topic;

        // EntityId > 0 leaves out items with no target. Items of any type not listed below never
        // match, because no clause covers them.
        var itemsWithoutEntity = await _dataProvider.GetTable<MenuItem>()
        .Where(item =>
            item.EntityId > 0 &&
            (
                (item.MenuItemTypeId == categoryType && !categories.Any(c => c.Id == item.EntityId)) ||
                (item.MenuItemTypeId == manufacturerType && !manufacturers.Any(m => m.Id == item.EntityId)) ||
                (item.MenuItemTypeId == productType && !products.Any(p => p.Id == item.EntityId)) ||
                (item.MenuItemTypeId == vendorType && !vendors.Any(v => v.Id == item.EntityId)) ||
                (item.MenuItemTypeId == topicType && !topics.Any(t => t.Id == item.EntityId))
            ))
        .OrderBy(item => item.Id)
        .ToListAsync();

        foreach (var item in itemsWithoutEntity)
        {

            var menuItemId = item.Id;

            // The list is loaded once at the start, so each row is read again before it is
            // deleted. An item already gone by its turn is skipped and not counted.
            var menuItemExists = await _dataProvider.GetTable<MenuItem>()
                .AnyAsync(item => item.Id == menuItemId);

            if (!menuItemExists)
            {
                continue;
            }

            await _menuService.DeleteMenuItemAsync(item);
            Count("MenuItem", 1);
        }
    }
}
