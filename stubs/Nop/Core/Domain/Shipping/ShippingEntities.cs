// Stands in for nopCommerce's shipping domain types (Nop.Core.Domain.Shipping).
namespace Nop.Core.Domain.Shipping;

#region Entities

/// <summary>A shipment of an order.</summary>
public partial class Shipment : BaseEntity
{
    public int OrderId { get; set; }
    public string TrackingNumber { get; set; }
    public decimal? TotalWeight { get; set; }
    public DateTime? ShippedDateUtc { get; set; }
    public DateTime? DeliveryDateUtc { get; set; }
    public string AdminComment { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>An order item in a shipment.</summary>
public partial class ShipmentItem : BaseEntity
{
    public int ShipmentId { get; set; }
    public int OrderItemId { get; set; }
    public int Quantity { get; set; }
    public int WarehouseId { get; set; }
}

/// <summary>A warehouse.</summary>
public partial class Warehouse : BaseEntity
{
    public string Name { get; set; }
    public int AddressId { get; set; }
}

#endregion

#region Enums

public enum ShippingStatus
{
    ShippingNotRequired = 10,
    NotYetShipped = 20,
    PartiallyShipped = 25,
    Shipped = 30,
    Delivered = 40
}

#endregion
