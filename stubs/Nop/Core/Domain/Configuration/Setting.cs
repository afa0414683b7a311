// Stands in for nopCommerce's setting domain type (Nop.Core.Domain.Configuration).
namespace Nop.Core.Domain.Configuration;

/// <summary>A setting value by name, for all stores (0) or one store.</summary>
public partial class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
