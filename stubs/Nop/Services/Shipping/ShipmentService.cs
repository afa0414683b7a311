// Stand-in of nopCommerce's shipment service (Nop.Services.Shipping): only the members the plug-in calls.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

/// <summary>Shipments of orders and their items.</summary>
public interface IShipmentService
{
    Task<Shipment> GetShipmentByIdAsync(int shipmentId);

    /// <summary>
    /// Only the order id is taken here; nopCommerce's method also has optional filters that narrow
    /// the shipments further.
    /// </summary>
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);

    Task InsertShipmentAsync(Shipment shipment);

    Task InsertShipmentItemAsync(ShipmentItem shipmentItem);

    Task DeleteShipmentAsync(Shipment shipment);
}

public class ShipmentService : IShipmentService
{
    protected readonly IRepository<Shipment> _shipmentRepository;
    protected readonly IRepository<ShipmentItem> _shipmentItemRepository;

    public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
    {
        _shipmentRepository = shipmentRepository;
        _shipmentItemRepository = shipmentItemRepository;
    }

    public virtual Task<Shipment> GetShipmentByIdAsync(int shipmentId) => _shipmentRepository.GetByIdAsync(shipmentId);

    public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId)
    {
        if (orderId == 0)
            return new List<Shipment>();
        return await _shipmentRepository.Table.Where(s => s.OrderId == orderId).OrderBy(s => s.CreatedOnUtc).ThenBy(s => s.Id).ToListAsync();
    }

    public virtual Task InsertShipmentAsync(Shipment shipment) => _shipmentRepository.InsertAsync(shipment);

    public virtual Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.InsertAsync(shipmentItem);

    /// <summary>Deletes the shipment and, with it, its items.</summary>
    public virtual async Task DeleteShipmentAsync(Shipment shipment)
    {
        ArgumentNullException.ThrowIfNull(shipment);
        await _shipmentItemRepository.DeleteAsync(si => si.ShipmentId == shipment.Id);
        await _shipmentRepository.DeleteAsync(shipment);
    }
}
