// Stands in for nopCommerce's order domain types (Nop.Core.Domain.Orders).
using System.Xml.Linq;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;

namespace Nop.Core.Domain.Orders;

#region Entities

/// <summary>An order.</summary>
public partial class Order : BaseEntity
{
    /// <summary>
    /// Order here has no CardName, MaskedCreditCardNumber, CardExpirationMonth, CardExpirationYear
    /// or AuthorizationTransactionId property, all of which nopCommerce's Order has.
    /// </summary>
    public Guid OrderGuid { get; set; }
    public int StoreId { get; set; }
    public int CustomerId { get; set; }
    public int BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
    public int? PickupAddressId { get; set; }
    public bool PickupInStore { get; set; }
    public int OrderStatusId { get; set; }
    public int ShippingStatusId { get; set; }
    public int PaymentStatusId { get; set; }
    public string PaymentMethodSystemName { get; set; }
    public string CustomerCurrencyCode { get; set; }
    public decimal CurrencyRate { get; set; }
    public int CustomerTaxDisplayTypeId { get; set; }
    public string VatNumber { get; set; }
    public decimal OrderSubtotalInclTax { get; set; }
    public decimal OrderSubtotalExclTax { get; set; }
    public decimal OrderSubTotalDiscountInclTax { get; set; }
    public decimal OrderSubTotalDiscountExclTax { get; set; }
    public decimal OrderShippingInclTax { get; set; }
    public decimal OrderShippingExclTax { get; set; }
    public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
    public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
    public string TaxRates { get; set; }
    public decimal OrderTax { get; set; }
    public decimal OrderDiscount { get; set; }
    public decimal OrderTotal { get; set; }
    public decimal RefundedAmount { get; set; }
    public int? RewardPointsHistoryEntryId { get; set; }
    public string CheckoutAttributeDescription { get; set; }
    public string CheckoutAttributesXml { get; set; }
    public int CustomerLanguageId { get; set; }
    public int AffiliateId { get; set; }
    public string CustomerIp { get; set; }
    public bool AllowStoringCreditCardNumber { get; set; }
    public string CardType { get; set; }
    public string CardNumber { get; set; }
    public string CardCvv2 { get; set; }
    public string CaptureTransactionId { get; set; }
    public string CaptureTransactionResult { get; set; }
    public string SubscriptionTransactionId { get; set; }
    public DateTime? PaidDateUtc { get; set; }
    public string ShippingMethod { get; set; }
    public string ShippingRateComputationMethodSystemName { get; set; }
    public string CustomValuesXml { get; set; }
    public bool Deleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public string CustomOrderNumber { get; set; }
    public int? RedeemedRewardPointsEntryId { get; set; }

    public OrderStatus OrderStatus
    {
        get => (OrderStatus)OrderStatusId;
        set => OrderStatusId = (int)value;
    }

    public PaymentStatus PaymentStatus
    {
        get => (PaymentStatus)PaymentStatusId;
        set => PaymentStatusId = (int)value;
    }

    public ShippingStatus ShippingStatus
    {
        get => (ShippingStatus)ShippingStatusId;
        set => ShippingStatusId = (int)value;
    }

    public TaxDisplayType CustomerTaxDisplayType
    {
        get => (TaxDisplayType)CustomerTaxDisplayTypeId;
        set => CustomerTaxDisplayTypeId = (int)value;
    }
}

/// <summary>A line of an order.</summary>
public partial class OrderItem : BaseEntity
{
    public Guid OrderItemGuid { get; set; }
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPriceInclTax { get; set; }
    public decimal UnitPriceExclTax { get; set; }
    public decimal PriceInclTax { get; set; }
    public decimal PriceExclTax { get; set; }
    public decimal DiscountAmountInclTax { get; set; }
    public decimal DiscountAmountExclTax { get; set; }
    public decimal OriginalProductCost { get; set; }
    public string AttributeDescription { get; set; }
    public string AttributesXml { get; set; }
    public int DownloadCount { get; set; }
    public bool IsDownloadActivated { get; set; }
    public int? LicenseDownloadId { get; set; }
    public decimal? ItemWeight { get; set; }
    public DateTime? RentalStartDateUtc { get; set; }
    public DateTime? RentalEndDateUtc { get; set; }
}

/// <summary>A note of an order.</summary>
public partial class OrderNote : BaseEntity
{
    public int OrderId { get; set; }
    public string Note { get; set; }
    public int DownloadId { get; set; }
    public bool DisplayToCustomer { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>An item of a customer's shopping cart or wishlist.</summary>
public partial class ShoppingCartItem : BaseEntity
{
}

/// <summary>A named wishlist of a customer.</summary>
public partial class CustomWishlist : BaseEntity
{
}

/// <summary>A return request.</summary>
public partial class ReturnRequest : BaseEntity
{
}

/// <summary>A recurring payment.</summary>
public partial class RecurringPayment : BaseEntity
{
}

/// <summary>A gift card.</summary>
public partial class GiftCard : BaseEntity
{
}

#endregion

#region Custom values

/// <summary>Where a custom value of an order is shown.</summary>
public enum CustomValueDisplayLocation
{
    Internal = 0,
    Customer = 10
}

/// <summary>A custom value of an order (name, value, where it is shown).</summary>
public partial class CustomValue
{
    public CustomValue(string name, object value, CustomValueDisplayLocation displayLocation, bool displayToCustomer)
    {
        Name = name;
        Value = value;
        DisplayLocation = displayLocation;
        DisplayToCustomer = displayToCustomer;
    }

    public string Name { get; set; }
    public object Value { get; set; }
    public CustomValueDisplayLocation DisplayLocation { get; set; }
    public bool DisplayToCustomer { get; set; }
}

/// <summary>The custom values of an order, stored as XML in <see cref="Order.CustomValuesXml"/>.</summary>
public partial class CustomValues : List<CustomValue>
{
    /// <summary>Writes the values as XML.</summary>
    public string SerializeToXml()
    {
        if (Count == 0)
            return string.Empty;

        var root = new XElement("DictionarySerializer",
            this.Select(item => new XElement("item",
                new XElement("key", item.Name),
                new XElement("value", Convert.ToString(item.Value, System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("displayToCustomer", item.DisplayToCustomer),
                new XElement("location", (int)item.DisplayLocation))));

        return root.ToString(SaveOptions.DisableFormatting);
    }
}

#endregion

#region Enums

public enum OrderStatus
{
    Pending = 10,
    Processing = 20,
    Complete = 30,
    Cancelled = 40
}

#endregion
