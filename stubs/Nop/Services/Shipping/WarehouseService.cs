// Stand-in of nopCommerce's warehouse service (Nop.Services.Shipping): only the members the plug-in calls.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

/// <summary>Warehouses.</summary>
public interface IWarehouseService
{
    Task<IList<Warehouse>> GetAllWarehousesAsync();
}

public class WarehouseService : IWarehouseService
{
    protected readonly IRepository<Warehouse> _warehouseRepository;

    public WarehouseService(IRepository<Warehouse> warehouseRepository)
    {
        _warehouseRepository = warehouseRepository;
    }

    /// <summary>All warehouses by name.</summary>
    public virtual async Task<IList<Warehouse>> GetAllWarehousesAsync() =>
        await _warehouseRepository.Table.OrderBy(w => w.Name).ThenBy(w => w.Id).ToListAsync();
}
