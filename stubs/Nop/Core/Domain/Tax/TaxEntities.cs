// Stands in for nopCommerce's tax domain types (Nop.Core.Domain.Tax).
namespace Nop.Core.Domain.Tax;

/// <summary>A tax category.</summary>
public partial class TaxCategory : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public enum TaxDisplayType
{
    IncludingTax = 0,
    ExcludingTax = 10
}
