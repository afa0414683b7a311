// Stand-in of nopCommerce's order service (Nop.Services.Orders): only the members the plug-in calls.
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

/// <summary>Orders, their items and notes.</summary>
public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);

    Task InsertOrderAsync(Order order);

    Task UpdateOrderAsync(Order order);

    Task DeleteOrderAsync(Order order);

    /// <summary>
    /// nopCommerce's own method also takes optional returnable, shippable and vendor filters; this
    /// stub takes only the order id.
    /// </summary>
    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task InsertOrderItemAsync(OrderItem orderItem);

    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);

    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public class OrderService : IOrderService
{
    protected readonly IRepository<Order> _orderRepository;
    protected readonly IRepository<OrderItem> _orderItemRepository;
    protected readonly IRepository<OrderNote> _orderNoteRepository;

    public OrderService(IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
    }

    public virtual Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

    /// <summary>The first order with this custom number.</summary>
    public virtual async Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber)
    {
        if (string.IsNullOrEmpty(customOrderNumber))
            return null;
        return await _orderRepository.Table
            .Where(o => o.CustomOrderNumber == customOrderNumber)
            .OrderBy(o => o.Id)
            .FirstOrDefaultAsync();
    }

    public virtual Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);

    public virtual Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

    /// <summary>Orders are soft-deleted: the row stays with Deleted set.</summary>
    public virtual async Task DeleteOrderAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        order.Deleted = true;
        await _orderRepository.UpdateAsync(order);
    }

    public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
    {
        if (orderId == 0)
            return new List<OrderItem>();
        return await _orderItemRepository.Table.Where(oi => oi.OrderId == orderId).OrderBy(oi => oi.Id).ToListAsync();
    }

    public virtual Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);

    public virtual async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
        await _orderNoteRepository.Table.Where(on => on.OrderId == orderId).OrderBy(on => on.CreatedOnUtc).ThenBy(on => on.Id).ToListAsync();

    public virtual Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
}
