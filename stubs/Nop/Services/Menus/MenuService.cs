// Stand-in of nopCommerce's menu service (Nop.Services.Menus): menus and menu items in the Menu and MenuItem tables.
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Menus;

/// <summary>Reads and writes menus.</summary>
public interface IMenuService
{
    /// <summary>The menus that aren't deleted, by display order: of a type and available in a store when given, unpublished ones when <paramref name="showHidden"/>.</summary>
    Task<IList<Menu>> GetAllMenusAsync(MenuType? menuType = null, int storeId = 0, bool showHidden = false);

    Task<Menu> GetMenuByIdAsync(int menuId);

    Task UpdateMenuAsync(Menu menu);

    /// <summary>Marks the menu deleted.</summary>
    Task DeleteMenuAsync(Menu menu);

    Task DeleteMenuItemAsync(MenuItem menuItem);
}

/// <summary>Menu service over the menu tables.</summary>
public class MenuService : IMenuService
{
    protected readonly IRepository<Menu> _menuRepository;
    protected readonly IRepository<MenuItem> _menuItemRepository;
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public MenuService(IRepository<Menu> menuRepository,
        IRepository<MenuItem> menuItemRepository,
        IRepository<StoreMapping> storeMappingRepository)
    {
        _menuRepository = menuRepository;
        _menuItemRepository = menuItemRepository;
        _storeMappingRepository = storeMappingRepository;
    }

    public virtual async Task<IList<Menu>> GetAllMenusAsync(MenuType? menuType = null, int storeId = 0, bool showHidden = false)
    {
        var query = _menuRepository.Table.Where(menu => !menu.Deleted);

        if (menuType.HasValue)
        {
            var menuTypeId = (int)menuType.Value;
            query = query.Where(menu => menu.MenuTypeId == menuTypeId);
        }

        if (!showHidden)
            query = query.Where(menu => menu.Published);

        if (storeId > 0)
        {
            var entityName = nameof(Menu);
            query = query.Where(menu => !menu.LimitedToStores || _storeMappingRepository.Table
                .Any(mapping => mapping.EntityName == entityName && mapping.EntityId == menu.Id && mapping.StoreId == storeId));
        }

        return await query.OrderBy(menu => menu.DisplayOrder).ThenBy(menu => menu.Id).ToListAsync();
    }

    public virtual async Task<Menu> GetMenuByIdAsync(int menuId) => await _menuRepository.GetByIdAsync(menuId);

    public virtual async Task UpdateMenuAsync(Menu menu)
    {
        ArgumentNullException.ThrowIfNull(menu);

        menu.UpdatedOnUtc = DateTime.UtcNow;
        await _menuRepository.UpdateAsync(menu);
    }

    public virtual async Task DeleteMenuAsync(Menu menu)
    {
        ArgumentNullException.ThrowIfNull(menu);

        menu.Deleted = true;
        await UpdateMenuAsync(menu);
    }

    public virtual async Task DeleteMenuItemAsync(MenuItem menuItem) => await _menuItemRepository.DeleteAsync(menuItem);
}
