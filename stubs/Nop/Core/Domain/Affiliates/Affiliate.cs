// Stands in for nopCommerce's affiliate domain type (Nop.Core.Domain.Affiliates).
namespace Nop.Core.Domain.Affiliates;

/// <summary>An affiliate, with its address.</summary>
public partial class Affiliate : BaseEntity
{
    public int AddressId { get; set; }
}
