// Stands in for nopCommerce's store domain types (Nop.Core.Domain.Stores).
namespace Nop.Core.Domain.Stores;

/// <summary>An entity that may be limited to some stores.</summary>
public partial interface IStoreMappingSupported
{
    bool LimitedToStores { get; set; }
}

/// <summary>A store.</summary>
public partial class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
    public int DefaultLanguageId { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>Links an entity (by name and id) to a store it is limited to.</summary>
public partial class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public int StoreId { get; set; }
}
