// Stands in for nopCommerce's menu domain types (Nop.Core.Domain.Menus).
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Menus;

#region Entities

/// <summary>A menu of the storefront.</summary>
public partial class Menu : BaseEntity, IStoreMappingSupported, IAclSupported
{
    public string Name { get; set; }
    public string SystemName { get; set; }
    public string Description { get; set; }
    public int MenuTypeId { get; set; }
    public bool DisplayAllCategories { get; set; }
    public int DisplayOrder { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public MenuType MenuType
    {
        get => (MenuType)MenuTypeId;
        set => MenuTypeId = (int)value;
    }
}

/// <summary>An item of a menu, pointing at an entity (by type, name and id).</summary>
public partial class MenuItem : BaseEntity
{
    public int MenuId { get; set; }
    public int MenuItemTypeId { get; set; }
    public string EntityName { get; set; }
    public int? EntityId { get; set; }

    public MenuItemType MenuItemType
    {
        get => (MenuItemType)MenuItemTypeId;
        set => MenuItemTypeId = (int)value;
    }
}

#endregion

#region Enums

public enum MenuType
{
    Main = 10,
    Footer = 20
}

public enum MenuItemType
{
    Category = 10,
    Manufacturer = 20,
    Product = 30,
    Vendor = 40,
    Topic = 50
}

#endregion
