// Stands in for nopCommerce's vendor domain types (Nop.Core.Domain.Vendors).
using Nop.Core.Domain.Seo;

namespace Nop.Core.Domain.Vendors;

/// <summary>A vendor.</summary>
public partial class Vendor : BaseEntity, ISlugSupported
{
    public int PictureId { get; set; }
    public int AddressId { get; set; }
}
