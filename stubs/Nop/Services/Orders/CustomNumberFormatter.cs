// Stand-in of nopCommerce's custom number formatter (Nop.Services.Orders): the order number from the settings' mask.
using System.Globalization;
using Nop.Core.Domain.Orders;

namespace Nop.Services.Orders;

/// <summary>Custom order numbers.</summary>
public interface ICustomNumberFormatter
{
    string GenerateOrderCustomNumber(Order order);
}

public class CustomNumberFormatter : ICustomNumberFormatter
{
    protected readonly OrderSettings _orderSettings;

    public CustomNumberFormatter(OrderSettings orderSettings)
    {
        _orderSettings = orderSettings;
    }

    /// <summary>
    /// The order's number by the mask of the order settings: {ID} is the order id, {YYYY}, {YY}, {MM}, {DD} the
    /// date of the order's creation; an empty mask gives the id.
    /// </summary>
    public virtual string GenerateOrderCustomNumber(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        var id = order.Id.ToString(CultureInfo.InvariantCulture);
        if (string.IsNullOrEmpty(_orderSettings.CustomOrderNumberMask))
            return id;

        var created = order.CreatedOnUtc;
        return _orderSettings.CustomOrderNumberMask
            .Replace("{ID}", id, StringComparison.OrdinalIgnoreCase)
            .Replace("{YYYY}", created.ToString("yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{YY}", created.ToString("yy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{MM}", created.ToString("MM", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{DD}", created.ToString("dd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }
}
