// Stand-in of nopCommerce's order settings (Nop.Core.Domain.Orders): the custom order number mask the number formatter uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Orders;

/// <summary>Order settings.</summary>
public partial class OrderSettings : ISettings
{
    /// <summary>Mask of custom order numbers ({ID}, {YYYY}, {YY}, {MM}, {DD}).</summary>
    public string CustomOrderNumberMask { get; set; } = "{ID}";
}
