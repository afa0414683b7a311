/*
 * Migrates Squarespace orders into nopCommerce in two stages. Extraction pages the orders API and,
 * when enabled, the transactions API into staging rows, and each transaction row points at its
 * order key as its parent. Loading walks the staged orders in batches: PrepareBatchAsync parses a
 * batch's transactions into _transactions, and LoadOrderAsync reads them per order. LoadOrderAsync
 * filters each order, then updates one that was fully imported, completes one whose insert was
 * interrupted, or builds a new order from customer, addresses, prepared items and statuses. The
 * order map is saved with an empty content hash right after insert and with the real hash at the
 * end, which is how an interrupted import is recognised on the next run.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

// Orders of migrated customers are linked to them; all other orders are matched to a
// guest through the customer's email address, and orders of registered customers that
// no longer exist fall back to such a guest with a warning.
public class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Prefixes of the staging keys. Transaction rows use the key built from OrdersPhase as their
    /// parent key, which is how a batch finds its transactions.
    /// </summary>
    protected const string OrdersPhase = "orders:";
    protected const string TransactionsPhase = "transactions:";
    /// <summary>
    /// Bag keys shared across the whole run: the flag that the orders API rejected the states
    /// filter, the number of orders that needed placeholder products, and the newest CreatedOnUtc
    /// of the loaded orders.
    /// </summary>
    protected const string BagWithoutStates = "orders:without-states";
    protected const string BagPlaceholderCount = "orders:placeholders";
    protected const string BagNewestCreatedOn = "orders:newest-created-on";

    protected readonly IAddressService _addressService;
    protected readonly ICustomerService _customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter;
    protected readonly IDiscountService _discountService;
    protected readonly IOrderService _orderService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTemplateService _productTemplateService;
    protected readonly IShipmentService _shipmentService;

    // Transactions of the orders in the current load batch, keyed by the order key.
    protected Dictionary<string, List<JsonElement>> _transactions = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public OrderMigrator(MigrationServices services,
        IAddressService addressService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        IDiscountService discountService,
        IOrderService orderService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IProductTemplateService productTemplateService,
        IShipmentService shipmentService) : base(services)
    {
        _addressService = addressService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _discountService = discountService;
        _orderService = orderService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTemplateService = productTemplateService;
        _shipmentService = shipmentService;
    }

    #region Extraction

    /// <summary>
    /// Pages the orders endpoint and turns every order with a non-empty id into one staging row
    /// keyed by the order phase; an order without an id produces no row. Returns the count that
    /// ExtractPagedAsync reports.
    /// </summary>
    protected async Task<int> ExtractOrdersAsync(MigrationContext context)
    {
        var settings = context.Settings;
        // The states filter is used only until the run has recorded that the API rejects it.
        var withStates = !context.Bag.ContainsKey(BagWithoutStates);

        try
        {
            // A bad-request error is caught only while the states filter is in use and nothing has
            // been extracted in this step yet, so a failure after pages were staged still
            // propagates.
            return await ExtractPagedAsync(context, SquarespaceEndpoints.Orders,
                MigrationSettingsService.BuildOrdersQuery(settings, withStates),
                SquarespaceEndpoints.OrdersList,
                (order, position) => Task.FromResult<IList<MigrationStaging>>(order.Str("id") is { Length: > 0 } id
                    ? [NewRow(context, SquarespaceEntityType.Order, SquarespaceKey.For(OrdersPhase, id), null, position, order.GetRawText())]
                    : []),
                OrdersPhase, [SquarespaceEntityType.Order]);
        }
        catch (SquarespaceApiException ex) when (ex.IsBadRequest && withStates && context.Step.Extracted == 0)
        {
            // the request is retried once without the states filter; the run remembers
            // that the filter is not accepted, so later requests leave it out as well
            context.Bag[BagWithoutStates] = true;

            // The bag flag set above makes withStates false on later calls, so this catch and its
            // warning are reached at most once per run.
            await WarnAsync(context, $"The orders API rejected the stateExtended filter ({ex.Message}). The filter is skipped for this account on Basic and Advanced Commerce settings; the missing state is noted on the migration log.");

            return await ExtractPagedAsync(context, SquarespaceEndpoints.Orders,
                MigrationSettingsService.BuildOrdersQuery(settings, false),
                SquarespaceEndpoints.OrdersList,
                (order, position) => Task.FromResult<IList<MigrationStaging>>(order.Str("id") is { Length: > 0 } id
                    ? [NewRow(context, SquarespaceEntityType.Order, SquarespaceKey.For(OrdersPhase, id), null, position, order.GetRawText())]
                    : []),
                OrdersPhase, [SquarespaceEntityType.Order]);
        }
    }

    /// <summary>
    /// Pages the transactions endpoint. Only transactions with a sales order id (salesOrderId, else
    /// orderId) and a non-empty id become staging rows, parented to that order's key. Transactions
    /// without an order are only counted for one info line at the end; those with an order but no
    /// id are dropped without being counted.
    /// </summary>
    protected async Task ExtractTransactionsAsync(MigrationContext context)
    {
        var donations = 0;
        var withoutOrder = 0;

        await ExtractPagedAsync(context, SquarespaceEndpoints.Transactions,
            MigrationSettingsService.BuildOrdersQuery(context.Settings, false),
            SquarespaceEndpoints.TransactionsList,
            (document, position) =>
            {
                var id = document.Str("id");
                var salesOrderId = document.StrAny("salesOrderId", "orderId");

                var rows = new List<MigrationStaging>();

                if (string.IsNullOrEmpty(salesOrderId))
                {
                    // donations and other transactions that belong to no sales order are
                    // not payments of an order
                    if (!string.IsNullOrEmpty(document.Str("donationId")))
                        donations++;
                    else
                        withoutOrder++;

                    return Task.FromResult<IList<MigrationStaging>>(rows);
                }

                if (!string.IsNullOrEmpty(id))
                    rows.Add(NewRow(context, SquarespaceEntityType.Transaction,
                        SquarespaceKey.For(TransactionsPhase, id), SquarespaceKey.For(OrdersPhase, salesOrderId), position,
                        document.GetRawText()));

                return Task.FromResult<IList<MigrationStaging>>(rows);
            },
            TransactionsPhase, [SquarespaceEntityType.Transaction]);

        // The summary is logged only when at least one transaction was left out for lacking a
        // sales order.
        if (donations + withoutOrder > 0)
            await LogAsync(context, MigrationLogLevel.Info,
                $"{donations} donations and {withoutOrder} transactions without a sales order are not order payments and are not imported.");
    }

    /// <summary>
    /// Loads the staged transactions whose parent key is one of the batch's order keys and replaces
    /// _transactions with them, grouped by that key. Transactions of earlier batches are therefore
    /// no longer held, and each JSON text is parsed once here rather than once per lookup.
    /// </summary>
    protected async Task PrepareBatchAsync(MigrationContext context, IList<MigrationStaging> batch)
    {
        var keys = batch.Select(row => row.SourceKey).ToList();

        var transactions = await _services.StagingService.GetChildrenAsync(context.Run.Id, keys, SquarespaceEntityType.Transaction);

        _transactions = transactions
            .GroupBy(row => row.ParentKey!)
            .ToDictionary(group => group.Key,
                group => group.Select(row => SquarespaceJson.Parse(row.Json)).ToList(), StringComparer.Ordinal);

        // existing maps of the batch's orders, so the loader does not have to look each one up again
        await _services.MapService.GetManyAsync(context.StoreId, keys);
    }

    #endregion

    #region Nop translation

    /// <summary>
    /// Maps the Squarespace payment status, together with the grand and refunded totals, to a
    /// nopCommerce status; the text is compared upper-cased, so case does not matter. For REFUNDED,
    /// a refund of 20 on a total of 50 gives PartiallyRefunded, and 50 of 50 gives Refunded.
    /// </summary>
    public static PaymentStatus GetPaymentStatus(JsonElement order)
    {
        var total = order.Money("grandTotal.value");
        var refunded = order.Money("refundedTotal.value");

        switch (order.Str("paymentStatus")?.ToUpperInvariant())
        {
            case "PENDING" or "OUTSTANDING" or "PARTIALLY_PAID":
                return PaymentStatus.Pending;
            case "VOIDED":
                return PaymentStatus.Voided;
            case "AUTHORIZED":
                return PaymentStatus.Authorized;
            case "REFUNDED":
                return refunded >= total ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        }

        // paid and unknown states count as paid unless an amount was refunded
        if (refunded > 0)
            return refunded >= total && total > 0 ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;

        // A paid, unknown or missing status with no refund ends here. Before this point, a refund
        // on a zero total gives PartiallyRefunded, because Refunded needs a positive total on that
        // path.
        return PaymentStatus.Paid;
    }

    /// <summary>
    /// Orders with nothing to ship are ShippingNotRequired whatever Squarespace reports. Otherwise
    /// only FULFILLED, in any case, counts as Shipped, and every other status, including a missing
    /// one, counts as NotYetShipped.
    /// </summary>
    public static ShippingStatus GetShippingStatus(JsonElement order, bool shippable)
    {
        if (!shippable)
            return ShippingStatus.ShippingNotRequired;

        return order.Str("fulfillmentStatus")?.ToUpperInvariant() == "FULFILLED"
            ? ShippingStatus.Shipped
            : ShippingStatus.NotYetShipped;
    }

    /// <summary>
    /// A CANCELED fulfillment status wins over everything else. Paid orders, including partially or
    /// fully refunded ones, that are also fulfilled are Complete. Otherwise an authorized payment,
    /// a FINALIZED invoice or a paid but unshipped order gives Processing, and anything else gives
    /// Pending. For example, Paid with NotYetShipped gives Processing, and Pending with
    /// ShippingNotRequired gives Pending.
    /// </summary>
    public static OrderStatus GetOrderStatus(JsonElement order, PaymentStatus paymentStatus, ShippingStatus shippingStatus)
    {
        if (string.Equals(order.Str("fulfillmentStatus"), "CANCELED", StringComparison.OrdinalIgnoreCase))
            return OrderStatus.Cancelled;

        var paidAll = paymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded;
        var fulfilled = shippingStatus is ShippingStatus.ShippingNotRequired or ShippingStatus.Delivered or ShippingStatus.Shipped;

        if (paidAll && fulfilled)
            return OrderStatus.Complete;

        var invoiced = paymentStatus == PaymentStatus.Authorized ||
            string.Equals(order.Str("invoiceStatus"), "FINALIZED", StringComparison.OrdinalIgnoreCase);

        return invoiced || paidAll ? OrderStatus.Processing : OrderStatus.Pending;
    }

    /// <summary>
    /// Decides from the line type alone whether a line is physical. A null or empty type counts as
    /// shipped, and any type containing GIFT, DONATION or DIGITAL, compared upper-cased, does not.
    /// </summary>
    public static bool IsShippedLineType(string? lineItemType)
    {
        var type = lineItemType?.ToUpperInvariant() ?? string.Empty;

        return !type.Contains("GIFT_CARD", StringComparison.Ordinal) &&
            !type.Contains("DONATION", StringComparison.Ordinal) &&
            !type.Contains("GIFT", StringComparison.Ordinal) &&
            !type.Contains("DIGITAL", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when nopCommerce numbering is chosen. Otherwise it strips a leading '#' and
    /// whitespace from orderNumber, falls back to orderNumberV2 when that leaves nothing, and
    /// prepends the trimmed prefix, so '#1042' with prefix 'SQ-' becomes 'SQ-1042'. With neither a
    /// number nor a prefix, the concatenation gives an empty string, which the caller treats as no
    /// custom number.
    /// </summary>
    protected static string? GetCustomOrderNumber(MigrationContext context, JsonElement order)
    {
        if (context.Settings.OrderNumberMode == OrderNumberMode.NopGenerated)
            return null;

        var number = order.Str("orderNumber")?.TrimStart('#').Trim();
        if (string.IsNullOrEmpty(number))
            number = order.Str("orderNumberV2");

        return context.Settings.OrderNumberPrefix?.Trim() + number;
    }

    /// <summary>
    /// The first payment gateway named by the transactions.
    /// </summary>
    public static string? GetGateway(IList<JsonElement> transactions)
    {
        // Payment-level names are searched before transaction-level names because of the Concat
        // order, and the lazy sequence stops at the first non-blank name. The result is trimmed
        // and upper-cased, or null when no name is found.
        var payments = transactions.SelectMany(document => document.Arr("payments"));

        var gateway = payments.Select(payment => payment.StrAny("gatewayName", "gateway", "processorName", "processor", "provider"))
            .Concat(transactions.Select(document => document.StrAny("gatewayName", "paymentProcessorName")))
            .FirstOrDefault(gateway => !string.IsNullOrWhiteSpace(gateway));

        return gateway?.Trim().ToUpperInvariant();
    }

    #endregion

    #region Tasks

    /// <summary>
    /// Returns the migrated customer when the order names a profile whose map points at a
    /// nopCommerce customer that exists and is not deleted. Any order with a customer id that
    /// yields no such customer logs the once-per-run warning. That order, and every order without a
    /// customer id, goes to a guest found or created by the customer email, with names and phone
    /// taken from the billing address, else the shipping address.
    /// </summary>
    protected async Task<Customer> GetCustomerAsync(MigrationContext context, JsonElement order)
    {
        var customerId = order.StrAny("customerId", "ownerId");
        if (!string.IsNullOrEmpty(customerId))
        {
            var map = await _services.MapService.GetAsync(context.StoreId, SquarespaceKey.For(SquarespaceEntityType.Profile, customerId));
            var customer = map?.NopEntityName == SquarespaceMigrationDefaults.CustomerEntityName
                ? await _customerService.GetCustomerByIdAsync(map.NopEntityId)
                : null;

            if (customer != null && !customer.Deleted)
                return customer;

            // the migrated customer is gone; the order is kept as a guest order of
            // the same email address, which at least keeps the order history intact
            await WarnOnceAsync(context, "orders.missing-customer", "Orders of customers that were removed from nopCommerce keep their email address and are imported as guest orders.");
        }

        var billing = order.Get("billingAddress") ?? order.Get("shippingAddress");

        return await GetOrCreateGuestByEmailAsync(context, order.Str("customerEmail"),
            billing?.Str("firstName"), billing?.Str("lastName"), billing?.Str("phone"),
            order.Date("createdOn"), $"Imported from Squarespace order {order.Str("orderNumber")}");
    }

    /// <summary>
    /// Finds or creates an unpublished, individually hidden product that stands in for a line whose
    /// product is gone. Its identity is the line SKU when that is non-empty and at most 100
    /// characters, else the line id, else the first 32 characters of a hash of the name. All lines
    /// sharing that identity, across orders and runs, reuse one placeholder through its map entry.
    /// A mapped placeholder that is deleted or not found is replaced by a new one.
    /// </summary>
    protected async Task<Product> GetPlaceholderProductAsync(MigrationContext context, JsonElement line)
    {
        var sku = HtmlHelper.Code(line.Str("sku"));
        var name = HtmlHelper.SingleLine(line.StrAny("productName", "name")) ?? "[Deleted product]";
        var id = !string.IsNullOrEmpty(sku) && sku.Length <= 100 ? sku :
            line.Str("id") ?? SquarespaceKey.Hash(name)[..32];

        var key = SquarespaceKey.For("placeholder:", id);
        var existing = await _services.MapService.GetAsync(context.StoreId, key);
        var product = existing == null ? null : await _productService.GetProductByIdAsync(existing.NopEntityId);

        if (product != null && !product.Deleted)
            return product;

        // The template id is looked up once and cached on the context under the ProductTemplate
        // key; 0 is used when no template exists. The price is the line's paid unit price in the
        // primary currency, and shipping is enabled only for physical line types.
        product = new Product
        {
            ProductType = ProductType.SimpleProduct,
            ProductTemplateId = await context.GetOrAddAsync(nameof(ProductTemplate), async () =>
                (await _productTemplateService.GetAllProductTemplatesAsync()).FirstOrDefault()?.Id ?? 0),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Sku = CommonHelper.EnsureMaximumLength(SquarespaceMigrationDefaults.PlaceholderSkuPrefix + id, 400),
            AdminComment = $"Placeholder imported from Squarespace (original SKU '{sku}', name '{line.Str("productName")}') because the product was deleted in Squarespace.",
            Price = await ToPrimaryAsync(context, line.Money("unitPricePaid.value")),
            Published = false,
            VisibleIndividually = false,
            IsShipEnabled = IsShippedLineType(line.Str("lineItemType")),
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };

        await _productService.InsertProductAsync(product);

        // Saving the map under the placeholder key is what lets later lines and runs find this
        // product instead of inserting another.
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.PlaceholderProduct, key,
            SquarespaceMigrationDefaults.ProductEntityName, product.Id, context.Run.Id, true, id);

        return product;
    }

    #endregion

    #region Load

    public override MigrationStepType StepType => MigrationStepType.Orders;

    /// <inheritdoc />
    public override Task ExtractAsync(MigrationContext context)
    {
        // The order count is written to the step before transactions are extracted and again
        // afterwards, so the step reports only orders, whatever the transaction extraction leaves
        // in Extracted.
        return ExecuteStepAsync(context, async step =>
        {
            var orders = step.Extracted = await ExtractOrdersAsync(context);

            // Without extracted transactions, orders load with an empty transaction list: no
            // gateway, card data, payment notes or refund notes.
            if (context.Settings.ImportTransactions)
                await ExtractTransactionsAsync(context);

            step.Extracted = orders;
        });
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // When the store currency is reported as blocked, the whole step is skipped by exception
        // before any order is touched.
        if (IsCurrencyBlocked(context))
            throw new MigrationStepSkippedException($"The store currency ({context.Site?.CurrencyCode}) is not available in nopCommerce.");

        if (context.Settings.OrderNumberMode == OrderNumberMode.NopGenerated && string.IsNullOrWhiteSpace(context.Settings.OrderNumberPrefix))
            await WarnOnceAsync(context, "orders.renumbered", "Squarespace order numbers are re-used by the retired store; orders are renumbered by nopCommerce. The original number is kept on every order and on the internal reference.");

        // Maps of variants, products, profiles and discounts are preloaded per type, because every
        // line, customer and discount lookup below reads them.
        foreach (var type in new[]
        {
            SquarespaceEntityType.ProductVariant,
            SquarespaceEntityType.Product,
            SquarespaceEntityType.Profile,
            SquarespaceEntityType.Discount
        })
        {
            await _services.MapService.PreloadAsync(context.StoreId, type);
        }

        // The batch callback fills _transactions, which LoadOrderAsync reads for each row, so it
        // has to run for a batch before that batch's rows are loaded.
        await LoadRootsAsync(context, [SquarespaceEntityType.Order], SquarespaceMigrationDefaults.LoadBatchOrders,
            batch => PrepareBatchAsync(context, batch),
            (row, json) => LoadOrderAsync(context, row, json));
    }

    /// <summary>
    /// Turns each object in lineItems into an order item priced in the primary currency. The
    /// product is resolved through the variant map, then the product map, then a placeholder. When
    /// placeholders are off, a line without a product is skipped with a warning, so the result can
    /// be shorter than the line list. Line totals are indexed by the original position, so a skip
    /// does not shift them.
    /// </summary>
    protected async Task<IList<PreparedItem>> PrepareItemsAsync(MigrationContext context, JsonElement order, bool taxesIncluded)
    {
        var settings = context.Settings;

        var orderId = order.Str("id");
        var lines = order.Nodes("lineItems").Where(line => line.ValueKind == JsonValueKind.Object).ToList();

        // A missing, zero or negative quantity counts as 1, both here and for the item quantity
        // below.
        var lineTotals = lines
            .Select(line => line.Money("unitPricePaid.value") * Math.Max(1, line.Int("quantity") ?? 1))
            .ToList();

        // The order's tax total is spread over the lines in proportion to these line totals.
        var linesTotal = lineTotals.Sum();
        var taxTotal = order.Money("taxTotal.value");

        var items = new List<PreparedItem>();

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // The line key falls back to the line's position when the line has no id.
            var lineKey = SquarespaceKey.ForLine(orderId, line.Str("id") ?? index.ToString(CultureInfo.InvariantCulture));
            var quantity = Math.Max(1, line.Int("quantity") ?? 1);
            var lineType = line.Str("lineItemType")?.ToUpperInvariant() ?? string.Empty;

            Product? product = null;
            ProductAttributeCombination? combination = null;
            var isPlaceholder = false;

            // the combination records which product and options the variant belongs to
            var variantMap = !string.IsNullOrEmpty(line.Str("variantId"))
                ? await _services.MapService.GetAsync(context.StoreId, SquarespaceKey.For(SquarespaceEntityType.ProductVariant, line.Str("variantId")!))
                : null;

            if (variantMap != null)
            {
                // A variant mapped as a combination stores its product as the parent. A variant
                // mapped straight to a product has no parent id and uses its own id.
                product = await _productService.GetProductByIdAsync(variantMap.ParentNopEntityId > 0
                    ? variantMap.ParentNopEntityId : variantMap.NopEntityId);

                if (variantMap.NopEntityName == SquarespaceMigrationDefaults.ProductAttributeCombinationEntityName)
                    combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(variantMap.NopEntityId);
            }

            // The product map is consulted only when the variant path found no product.
            var productId = product == null ? line.Str("productId") : null;
            var mappedProductId = string.IsNullOrEmpty(productId) ? 0 :
                await _services.MapService.GetNopIdAsync(context.StoreId, SquarespaceKey.For(SquarespaceEntityType.Product, productId));

            product ??= mappedProductId > 0 ? await _productService.GetProductByIdAsync(mappedProductId) : null;

            if (product == null)
            {
                if (!settings.PlaceholderProductsForDeletedProducts)
                {
                    await WarnAsync(context, $"Product '{line.StrAny("productName", "name")}' of order '{order.Str("orderNumber")}' was not found and no placeholder was created.", SquarespaceEntityType.OrderLineItem, lineKey);
                    continue;
                }

                product = await GetPlaceholderProductAsync(context, line);
                isPlaceholder = true;
            }

            var lineTotal = lineTotals[index];

            // Worked example: a tax of 10 over lines of 60 and 40 gives line taxes of 6 and 4. A
            // line of 60 with quantity 3 then has a unit price of 20 and a unit tax of 2. With
            // inclusive prices, the exclusive unit is 18 and the exclusive line price 54;
            // otherwise the inclusive unit is 22 and the inclusive line price 66. With a zero
            // lines total, no tax is assigned.
            var lineTax = linesTotal > 0 ? MoneyHelper.Round(taxTotal * lineTotal / linesTotal) : 0;
            var unitGross = line.Money("unitPricePaid.value");
            var unitTax = lineTax / quantity;

            // with tax-inclusive prices the unit price is gross and the tax part is
            // carved out of it, otherwise the tax is added on top of the exclusive price
            var unitInclusive = taxesIncluded ? unitGross : unitGross + unitTax;
            var unitExclusive = taxesIncluded ? unitGross - unitTax : unitGross;
            var priceInclusive = taxesIncluded ? lineTotal : lineTotal + lineTax;
            var priceExclusive = taxesIncluded ? lineTotal - lineTax : lineTotal;

            // gift card lines get the gift card attributes of their product
            var attributesXml = combination?.AttributesXml ?? string.Empty;

            // Gift card attributes are added only when the line type contains GIFT and the
            // nopCommerce product is also a gift card.
            if (lineType.Contains("GIFT", StringComparison.Ordinal) && product.IsGiftCard)
                attributesXml = AddGiftCardAttributes(attributesXml);

            // The formatter is skipped for placeholders and for items without attributes. When it
            // yields nothing, the Squarespace variant options are listed instead, HTML-encoded and
            // folded to one line.
            var description = string.IsNullOrEmpty(attributesXml) || isPlaceholder ? null :
                await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml);

            var texts = new List<string>();

            if (string.IsNullOrWhiteSpace(description))
                texts.AddRange(line.Arr("variantOptions").Select(option =>
                    $"{HtmlHelper.Encode(HtmlHelper.SingleLine(option.Str("optionName")))}: {HtmlHelper.Encode(HtmlHelper.SingleLine(option.Str("value")))}"));
            else
                texts.Add(description);

            // Customizations are always appended. Their values are encoded but, unlike their
            // labels, not folded to one line.
            texts.AddRange(line.Arr("customizations").Select(customization => $"{HtmlHelper.Encode(HtmlHelper.SingleLine(customization.Str("label")))}: {HtmlHelper.Encode(customization.Str("value"))}"));

            // The weight is read from weight.value, else from weight as a plain number, and
            // converted to the base weight using weight.unit.
            var weight = line.Dec("weight.value") ?? line.Dec("weight");
            decimal? itemWeight = null;

            if (weight.HasValue)
                itemWeight = (await _services.WeightHelper.ToBaseWeightAsync(weight.Value, line.Str("weight.unit"))).Value;

            // An item counts as shipping only when its product ships and its line type is
            // physical; this feeds the order's shippable decision.
            var shipmentRelated = product.IsShipEnabled && IsShippedLineType(lineType);

            // Discount amounts stay 0 on the items; the order's discount total is stored as the
            // order subtotal discount instead.
            items.Add(new PreparedItem(new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                ProductId = product.Id,
                Quantity = quantity,
                UnitPriceInclTax = await ToPrimaryAsync(context, unitInclusive),
                UnitPriceExclTax = await ToPrimaryAsync(context, unitExclusive),
                PriceInclTax = await ToPrimaryAsync(context, priceInclusive),
                PriceExclTax = await ToPrimaryAsync(context, priceExclusive),
                DiscountAmountInclTax = 0,
                DiscountAmountExclTax = 0,
                OriginalProductCost = product.ProductCost,
                AttributeDescription = string.Join("; ", texts.Where(text => !string.IsNullOrWhiteSpace(text))),
                AttributesXml = attributesXml,
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = null,
                ItemWeight = itemWeight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null
            }, lineKey, line, product, isPlaceholder, combination, shipmentRelated));
        }

        return items;
    }

    /// <summary>
    /// Adds the gift card attribute with all five values empty; a null XML is treated as empty.
    /// </summary>
    protected string AddGiftCardAttributes(string? attributesXml)
    {
        return _productAttributeParser.AddGiftCardAttribute(attributesXml ?? string.Empty,
            string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Inserts a new address on every call, even when the order repeats an address it already used.
    /// An address object is built by the address helper, whose warnings go out once per key. A
    /// missing or non-object address becomes a minimal address with the customer's names and the
    /// order email, else the customer email.
    /// </summary>
    protected async Task<Address> SaveAddressAsync(MigrationContext context, JsonElement? address, JsonElement order, Customer customer)
    {
        var email = order.Str("customerEmail") ?? customer.Email;

        var nopAddress = address?.ValueKind == JsonValueKind.Object
            ? await _services.AddressHelper.BuildAsync(address.Value, email, customer.FirstName + " " + customer.LastName,
                (key, message) => WarnOnceAsync(context, key, message))
            : new Address
            {
                FirstName = NameHelper.OrDash(customer.FirstName),
                LastName = NameHelper.OrDash(customer.LastName),
                Email = email,
                CreatedOnUtc = DateTime.UtcNow
            };

        await _addressService.InsertAddressAsync(nopAddress);

        return nopAddress;
    }

    /// <summary>
    /// Builds the internal notes of an order: an import summary, the totals, then optional
    /// currency, discount, refund, checkout field, internal note and product notes, one note per
    /// payment and refund, and one per extra fulfillment. Each amount is formatted in its own
    /// currency, else the grand total currency, else the site currency.
    /// </summary>
    protected IList<string> BuildNotes(MigrationContext context, JsonElement order, IList<PreparedItem> items, IList<JsonElement> transactions, bool currencyAsIs)
    {
        var currency = order.Currency("grandTotal") ?? context.Site?.CurrencyCode;

        string? Amount(JsonElement element, string path) => MoneyHelper.Format(element.Money(path), element.Currency(path) ?? currency);

        var notes = new List<string>();

        // Only statuses and flags that have a value are appended, so the summary stays short for
        // sparse orders.
        var sb = new StringBuilder($"Imported from Squarespace (order id {order.Str("id")}, created {order.Str("createdOn")}).");

        foreach (var (text, value) in new[]
        {
            ("fulfillment status", order.Str("fulfillmentStatus")),
            ("invoice status", order.Str("invoiceStatus")),
            ("payment status", order.Str("paymentStatus")),
            ("test mode", order.Bool("testmode", false) ? "yes" : null),
            ("source", order.StrAny("source", "channel"))
        })
        {
            if (!string.IsNullOrWhiteSpace(value))
                sb.Append($"; {text}: {value}");
        }

        notes.Add(sb.ToString());

        notes.Add($"Order {order.Str("orderNumber") ?? "-"} ({order.Str("fulfillmentStatus")}); subtotal: {Amount(order, "subtotal")}, shipping: {Amount(order, "shippingTotal")}, discount total: {Amount(order, "discountTotal")}, tax total: {Amount(order, "taxTotal")}; total: {Amount(order, "grandTotal")}, refunded: {Amount(order, "refundedTotal")}; channel: {order.Str("channel") ?? "-"}");

        if (currencyAsIs)
            notes.Add($"Orders are kept in the currency they were recorded in ({currency}), matching the Squarespace store currency; no currency conversion is applied.");

        var discounts = order.Arr("discountLines").ToList();

        if (discounts.Any())
            notes.Add("Discounts: " + string.Join("; ", discounts.Select(discount =>
                (HtmlHelper.SingleLine(discount.Str("name")) ?? discount.Str("description")) +
                (string.IsNullOrEmpty(discount.Str("promoCode")) ? string.Empty : " (" + discount.Str("promoCode") + ")") +
                ": " + Amount(discount, "amount"))));

        // Refunds come from the payments of the transactions. A canceled order gets this note even
        // without any refund, and then the refund list is empty.
        var refunds = transactions.SelectMany(document => document.Arr("payments")).SelectMany(payment => payment.Arr("refunds")).ToList();

        if (refunds.Any() || !string.IsNullOrEmpty(order.Str("canceledOn")))
        {
            var refundNote = string.Join("; ", refunds.Select(refund => refund.StrAny("refundedOn", "createdOn") + ": " + Amount(refund, "amount")));
            var cancellationNote = !string.IsNullOrEmpty(order.Str("canceledOn"))
                ? $" (canceled {order.Str("canceledOn")}, {order.Str("cancelReason")})"
                : string.Empty;

            notes.Add("Refunds: " + refundNote + cancellationNote);
        }

        var fields = order.Arr("formSubmission").Select(field => $"{field.Str("label")}: {field.Str("value")}").ToList();

        if (fields.Any())
            notes.Add("Additional details: " + string.Join("; ", fields));

        foreach (var internalNote in order.Arr("internalNotes").Select(note => note.Str("content")).Where(note => !string.IsNullOrWhiteSpace(note)))
        {
            notes.Add("Internal note: " + internalNote);
        }

        var itemNotes = new List<string>();

        foreach (var item in items)
        {
            var lineNotes = new List<string>();

            if (item.IsPlaceholder)
                lineNotes.Add("placeholder product");

            var sku = HtmlHelper.Code(item.Line.Str("sku"));
            // An original SKU is noted only for real products, and only when it differs, ignoring
            // case, from the combination SKU, or from the product SKU when there is no
            // combination.
            if (!string.IsNullOrEmpty(sku) && !item.IsPlaceholder &&
                !string.Equals(sku, item.Combination?.Sku ?? item.Product.Sku, StringComparison.OrdinalIgnoreCase))
            {
                lineNotes.Add("original SKU " + sku);
            }

            if (lineNotes.Any())
                itemNotes.Add($"{HtmlHelper.SingleLine(item.Line.StrAny("productName", "sku"))}: {string.Join(", ", lineNotes)}");
        }

        if (itemNotes.Any())
            notes.Add("Product notes: " + string.Join("; ", itemNotes));

        foreach (var payment in transactions.SelectMany(document => document.Arr("payments")))
        {
            notes.Add($"Payment {payment.StrAny("gatewayName", "processorName", "provider", "id")}: {payment.StrAny("transactionDate", "createdOn", "paidOn")} {Amount(payment, "amount")}" +
                (string.IsNullOrEmpty(payment.StrAny("transactionNumber", "externalTransactionId")) ? string.Empty : $", transaction number {payment.StrAny("transactionNumber", "externalTransactionId")}") +
                (string.IsNullOrEmpty(payment.Str("email")) ? string.Empty : $", email {payment.Str("email")}"));

            foreach (var refund in payment.Arr("refunds"))
            {
                notes.Add("Payment refund " + refund.StrAny("refundId", "id") + ": " + Amount(refund, "amount") +
                    (string.IsNullOrEmpty(refund.Str("email")) ? string.Empty : $", email {refund.Str("email")}"));
            }
        }

        // the first fulfillment becomes the shipment when shipments are created
        foreach (var fulfillment in order.Arr("fulfillments").Skip(context.Settings.CreateShipmentsFromFulfillments ? 1 : 0))
        {
            notes.Add($"Fulfillment {fulfillment.Str("shipDate")}: {fulfillment.Str("carrierName")} {fulfillment.Str("service")} " +
                ("tracking " + fulfillment.Str("trackingNumber") + " " + fulfillment.Str("trackingUrl")).TrimEnd());
        }

        if (string.Equals(order.Str("fulfillmentStatus"), "CANCELED", StringComparison.OrdinalIgnoreCase))
            notes.Add("Order canceled");

        return notes;
    }

    /// <summary>
    /// Creates the shipment of a fulfilled order from the first fulfillment; the other
    /// fulfillments are noted on the order.
    /// </summary>
    protected async Task<int> SaveShipmentsAsync(MigrationContext context, Order order, JsonElement json)
    {
        // Returns the number of shipments created, 0 or 1, which UpdateOrderAsync counts as a
        // change.
        if (!context.Settings.CreateShipmentsFromFulfillments)
            return 0;

        var fulfillment = json.Arr("fulfillments").FirstOrDefault();
        if (fulfillment.ValueKind != JsonValueKind.Object)
            return 0;

        // The fulfillment map, keyed by order id and index 0, keeps a re-run or an update from
        // creating the shipment twice.
        var key = SquarespaceKey.ForFulfillment(json.Str("id"), 0);
        if (await _services.MapService.GetAsync(context.StoreId, key) != null)
            return 0;

        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);

        var lines = new List<(OrderItem Item, int Quantity)>();

        // Every ship-enabled item is shipped with its full quantity; the fulfillment's own line
        // quantities are not read.
        foreach (var item in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);

            if (product?.IsShipEnabled == true)
                lines.Add((item, item.Quantity));
        }

        if (!lines.Any())
            return 0;

        // An item without a weight adds 0 to the total weight. The ship date falls back to the
        // order's fulfilledOn date, and the creation date falls back to the current time.
        var shipment = new Shipment
        {
            OrderId = order.Id,
            TrackingNumber = CommonHelper.EnsureMaximumLength(fulfillment.Str("trackingNumber"), 400),
            TotalWeight = lines.Sum(line => line.Item.ItemWeight.GetValueOrDefault() * line.Quantity),
            ShippedDateUtc = fulfillment.Date("shipDate") ?? json.Date("fulfilledOn"),
            DeliveryDateUtc = null,
            AdminComment = (fulfillment.Str("carrierName") + " " + fulfillment.Str("service")).Trim(),
            CreatedOnUtc = fulfillment.Date("shipDate") ?? DateTime.UtcNow
        };

        await _shipmentService.InsertShipmentAsync(shipment);

        foreach (var (item, quantity) in lines)
        {
            await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
            {
                ShipmentId = shipment.Id,
                OrderItemId = item.Id,
                Quantity = quantity,
                WarehouseId = 0
            });
        }

        // The tracking URL, when present, is stored as a generic attribute of the shipment.
        var trackingUrl = fulfillment.Str("trackingUrl");
        if (!string.IsNullOrEmpty(trackingUrl))
            await _services.GenericAttributeService.SaveAttributeAsync(shipment, SquarespaceMigrationDefaults.ShipmentTrackingUrlAttribute, trackingUrl);

        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.OrderFulfillment, key,
            SquarespaceMigrationDefaults.ShipmentEntityName, shipment.Id, context.Run.Id, true, parentNopEntityId: order.Id);

        return 1;
    }

    /// <summary>
    /// Sets the payment, shipping and order status from the order JSON and the refunded amount in
    /// the primary currency. Card type and capture fields come from the first payment of any
    /// transaction; without such a payment, those fields keep their previous values.
    /// </summary>
    protected async Task SetStatusesAsync(MigrationContext context, Order order, JsonElement json, IList<JsonElement> transactions, bool shippable)
    {
        order.PaymentStatus = GetPaymentStatus(json);
        order.ShippingStatus = GetShippingStatus(json, shippable);
        order.OrderStatus = GetOrderStatus(json, order.PaymentStatus, order.ShippingStatus);
        order.RefundedAmount = await ToPrimaryAsync(context, json.Money("refundedTotal.value"));

        var payment = transactions.SelectMany(document => document.Arr("payments")).FirstOrDefault();

        if (payment.ValueKind == JsonValueKind.Object)
        {
            order.CardType = payment.StrAny("cardBrand", "paymentMethod", "creditCardType");
            order.CaptureTransactionId = payment.StrAny("gatewayTransactionId", "transactionNumber", "externalTransactionId");
            order.CaptureTransactionResult = payment.Str("status");
        }

        // A paid date is set only for paid or refunded statuses. It comes from the order's paidOn
        // when there is no payment object, otherwise from the payment's paidOn, then its
        // transactionDate, then the order's paidOn.
        order.PaidDateUtc = !new[] { PaymentStatus.Paid, PaymentStatus.PartiallyRefunded, PaymentStatus.Refunded }.Contains(order.PaymentStatus) ? null :
            payment.ValueKind != JsonValueKind.Object ? json.Date("paidOn") :
            payment.Date("paidOn") ?? payment.Date("transactionDate") ?? json.Date("paidOn");

        // card data is never stored with migrated orders
        order.AllowStoringCreditCardNumber = false;
        order.CardNumber = string.Empty;
        order.CardCvv2 = string.Empty;
    }

    /// <summary>
    /// Refreshes an order that was fully imported before: its statuses, refund and a possible first
    /// shipment. Shippable is taken from the stored shipping status rather than recomputed from the
    /// items. A note is added only when notes are imported and something changed. The map always
    /// gets the new hash, so an unchanged result is remembered and reported as skipped.
    /// </summary>
    protected async Task<LoadResult> UpdateOrderAsync(MigrationContext context, Order order, MigrationStaging row, JsonElement json, IList<JsonElement> transactions, string hash)
    {
        // The old values are captured before SetStatusesAsync overwrites them, so the change test
        // below can compare against them.
        var (paymentStatus, shippingStatus, orderStatus, refunded) = (order.PaymentStatus, order.ShippingStatus, order.OrderStatus, order.RefundedAmount);

        await SetStatusesAsync(context, order, json, transactions, order.ShippingStatus != ShippingStatus.ShippingNotRequired);

        await _orderService.UpdateOrderAsync(order);

        var shipments = await SaveShipmentsAsync(context, order, json);

        var changed = paymentStatus != order.PaymentStatus || shippingStatus != order.ShippingStatus ||
            orderStatus != order.OrderStatus || refunded != order.RefundedAmount || shipments > 0;

        if (context.Settings.ImportOrderNotes && changed)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = $"The order payment, shipment or status changed in Squarespace (payment status '{json.Str("paymentStatus") ?? "-"}', status '{json.Str("fulfillmentStatus")}'), paid amount {MoneyHelper.Format(json.Money("paidToDate"), json.Currency("paidToDate"))}" +
                    (shipments > 0 ? ". Shipment relevant data was updated." : string.Empty),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Order, row.SourceKey,
            SquarespaceMigrationDefaults.OrderEntityName, order.Id, context.Run.Id, true,
            json.Str("orderNumber"), sourceModifiedUtc: json.Date("createdOn"), contentHash: hash);

        return changed ? LoadResult.Updated(order.Id) : LoadResult.Skipped(entityId: order.Id);
    }

    /// <summary>
    /// Loads one staged order. The filters for date range, test mode, cancellation and unpaid
    /// states come first and skip the row. The map then decides the path: a deleted order is never
    /// recreated, a fully imported one is updated only when ShouldUpdate agrees, and one mapped
    /// with an empty content hash is completed.
    /// </summary>
    protected async Task<LoadResult> LoadOrderAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        var number = json.Str("orderNumber") ?? row.SourceKey;
        var paymentStatus = json.Str("paymentStatus")?.ToUpperInvariant();

        if (!MigrationSettingsService.IsInOrderDates(settings, json))
            return LoadResult.Skipped("outside the configured order date range");

        if (json.Bool("testmode", false) && !settings.ImportTestOrders)
            return LoadResult.Skipped("test mode order");

        if (string.Equals(json.Str("fulfillmentStatus"), "CANCELED", StringComparison.OrdinalIgnoreCase) && !settings.ImportCancelledOrders)
            return LoadResult.Skipped("canceled order");

        // Only PENDING, ABANDONED and ON_HOLD count as unpaid for this filter; any other payment
        // status passes.
        if ((paymentStatus == "PENDING" || paymentStatus == "ABANDONED" || paymentStatus == "ON_HOLD") &&
            !settings.ImportUnpaidOrders)
        {
            return LoadResult.Skipped("unpaid order");
        }

        // An order with no staged transactions gets an empty list, which leaves the gateway, card
        // data and payment notes empty.
        var transactions = _transactions.TryGetValue(row.SourceKey, out var mapped) ? mapped : new List<JsonElement>();

        // transactions are part of the hash as well, so a changed payment updates the order
        var modifiedOn = json.Date("modifiedOn");
        // The same order JSON with a newly staged transaction id yields a different hash.
        var hash = MigrationMapService.GetContentHash(row.Json + string.Join("|", transactions.Select(document => document.Str("id"))));

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var existing = map == null ? null : await _orderService.GetOrderByIdAsync(map.NopEntityId);

        if (existing?.Deleted == true)
        {
            await WarnAsync(context, $"Order '{number}' was deleted in nopCommerce and is not imported again.", SquarespaceEntityType.Order, row.SourceKey, existing.Id);
            return LoadResult.Skipped("deleted in nopCommerce", existing.Id);
        }

        var completing = false;

        if (existing != null && !existing.Deleted)
        {
            if (!ShouldUpdate(context, map!, modifiedOn, hash))
                return LoadResult.Skipped(entityId: existing.Id);

            // An empty content hash is written only by the insert below, before items and notes
            // exist, so it marks an import that stopped midway.
            if (!string.IsNullOrEmpty(map!.ContentHash))
                return await UpdateOrderAsync(context, existing, row, json, transactions, hash);

            // an earlier run stopped after the order was inserted; the order is
            // completed instead of being inserted a second time
            completing = true;
            await LogAsync(context, MigrationLogLevel.Info, $"Order '{number}' already exists and is completed.", null, SquarespaceEntityType.Order, row.SourceKey, existing.Id);
        }

        // The tax mode setting overrides the order. In automatic mode, only INCLUSIVE, in any
        // case, means tax-inclusive prices.
        var taxesIncluded = settings.PricesIncludeTaxMode switch
        {
            PricesIncludeTaxMode.IncludeTax => true,
            PricesIncludeTaxMode.ExcludeTax => false,
            _ => string.Equals(json.Str("priceTaxInterpretation"), "INCLUSIVE", StringComparison.OrdinalIgnoreCase)
        };

        // The order currency is the grand total's currency, else the site currency.
        var orderCurrency = json.Currency("grandTotal") ?? context.Site?.CurrencyCode;

        // Amounts are kept as recorded when the site currency has no nopCommerce currency and its
        // code differs from the primary currency code.
        var currencyAsIs = context.SiteCurrency == null && !string.Equals(context.Site?.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase);

        if (currencyAsIs)
            await WarnOnceAsync(context, "orders.currency-blocked", $"The store currency ({context.Site?.CurrencyCode}) is not available in nopCommerce; order amounts are imported as recorded on the Squarespace side.");

        // A separate warning is given once for each foreign currency code.
        if (!string.IsNullOrEmpty(orderCurrency) && !string.IsNullOrEmpty(context.Site?.CurrencyCode) &&
            !string.Equals(orderCurrency, context.Site.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            await WarnOnceAsync(context, "orders.foreign-currency:" + orderCurrency,
                $"Some orders were recorded in '{orderCurrency}' while the store currency is '{context.Site.CurrencyCode}'; such orders are kept in their own currency.");
        }

        // The customer and items are resolved on both paths, because a completing order still uses
        // the prepared items to insert its missing lines.
        var customer = await GetCustomerAsync(context, json);

        var items = await PrepareItemsAsync(context, json, taxesIncluded);

        var shippingLines = json.Arr("shippingLines").ToList();
        // An order needs shipping when any item ships or Squarespace recorded shipping lines.
        var shippable = items.Any(item => item.Ships) || shippingLines.Any();

        Order order;

        if (completing)
        {
            // A completing order keeps its addresses and totals; only the statuses and a missing
            // custom number are set again.
            order = existing!;

            await SetStatusesAsync(context, order, json, transactions, shippable);

            if (string.IsNullOrEmpty(order.CustomOrderNumber))
                order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);

            await _orderService.UpdateOrderAsync(order);
        }
        else
        {
            // Billing falls back to the shipping address and shipping falls back to the billing
            // address. A shipping address is saved only for shippable orders.
            var billing = await SaveAddressAsync(context, json.Get("billingAddress") ?? json.Get("shippingAddress"), json, customer);

            Address? shipping = null;

            if (shippable)
                shipping = await SaveAddressAsync(context, json.Get("shippingAddress") ?? json.Get("billingAddress"), json, customer);

            // The shipping methods of all lines are joined; when there are none, the fulfillment
            // method is used.
            var shippingMethod = string.Join(", ", shippingLines.Select(line => line.Str("method")).Where(method => !string.IsNullOrWhiteSpace(method)));
            if (string.IsNullOrEmpty(shippingMethod))
                shippingMethod = json.Str("fulfillmentMethod") ?? string.Empty;

            // Pickup is assumed when the pickup location or the method mentions pickup, or the
            // method mentions local_delivery. The shipping address then also serves as the pickup
            // address.
            var pickup = shippable && ((json.Str("pickupLocation") ?? string.Empty).Contains("pickup", StringComparison.OrdinalIgnoreCase) ||
                shippingMethod.Contains("pickup", StringComparison.OrdinalIgnoreCase) || shippingMethod.Contains("local_delivery", StringComparison.OrdinalIgnoreCase));

            // The item totals come from the prepared items, which already include each line's
            // share of the tax.
            var itemsInclusive = items.Sum(item => item.Item.PriceInclTax);
            var itemsExclusive = items.Sum(item => item.Item.PriceExclTax);

            var shippingTotal = await ToPrimaryAsync(context, json.Money("shippingTotal.value"));
            var discountTotal = await ToPrimaryAsync(context, json.Money("discountTotal.value"));
            var taxTotal = await ToPrimaryAsync(context, json.Money("taxTotal.value"));
            var orderTotal = await ToPrimaryAsync(context, json.Money("grandTotal.value"));

            var gateway = GetGateway(transactions);

            // The original number, the fulfillment status and the source are kept as internal
            // custom values, and the gateway is added when one was found.
            var customValues = new CustomValues
            {
                new CustomValue(SquarespaceMigrationDefaults.OrderOriginalNumberCustomValueKey, number, CustomValueDisplayLocation.Internal, false),
                new CustomValue(SquarespaceMigrationDefaults.OrderFulfillmentStatusCustomValueKey, json.Str("fulfillmentStatus") ?? string.Empty, CustomValueDisplayLocation.Internal, false),
                new CustomValue(SquarespaceMigrationDefaults.OrderSourceCustomValueKey, json.Str("source") ?? json.Str("entryPoint") ?? json.Str("channel") ?? string.Empty, CustomValueDisplayLocation.Internal, false)
            };

            if (!string.IsNullOrEmpty(gateway))
                customValues.Add(new CustomValue(SquarespaceMigrationDefaults.OrderGatewayCustomValueKey, gateway, CustomValueDisplayLocation.Internal, false));

            var checkoutFields = json.Arr("formSubmission").Select(field => $"{HtmlHelper.Encode(field.Str("label"))}: {HtmlHelper.Encode(field.Str("value"))}").ToList();

            // Worked example: a tax total of 20 on exclusive items of 100 gives a rate of 20,
            // stored in TaxRates as "20:20;". Without tax or without items, the rate is 0 and
            // TaxRates stays empty.
            var taxRate = itemsExclusive > 0 && taxTotal > 0 ? Math.Round(taxTotal * 100 / itemsExclusive, 4) : 0;

            // CurrencyRate is the site currency rate divided by the primary rate, such as 1.2 /
            // 1.0 = 1.2, and 1 when either rate is missing or not positive. The exclusive subtotal
            // discount scales the discount by exclusive over inclusive items, so a discount of 12
            // on 120 inclusive and 100 exclusive gives 10.
            order = new Order
            {
                OrderGuid = Guid.NewGuid(),
                StoreId = context.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = billing.Id,
                ShippingAddressId = shipping?.Id,
                PickupInStore = pickup,
                PickupAddressId = pickup ? shipping?.Id : null,

                CustomerCurrencyCode = orderCurrency ?? context.PrimaryCurrency?.CurrencyCode,
                CurrencyRate = context.SiteCurrency is { Rate: > 0 } && context.PrimaryCurrency is { Rate: > 0 }
                    ? context.SiteCurrency.Rate / context.PrimaryCurrency.Rate : 1,

                CustomerTaxDisplayType = taxesIncluded ? TaxDisplayType.IncludingTax : TaxDisplayType.ExcludingTax,
                VatNumber = string.Empty,

                OrderSubtotalInclTax = itemsInclusive,
                OrderSubtotalExclTax = itemsExclusive,
                OrderSubTotalDiscountInclTax = discountTotal,
                OrderSubTotalDiscountExclTax = taxesIncluded && itemsInclusive > 0 ? MoneyHelper.Round(discountTotal * itemsExclusive / itemsInclusive) : discountTotal,
                OrderShippingInclTax = shippingTotal,
                OrderShippingExclTax = shippingTotal,
                PaymentMethodAdditionalFeeInclTax = 0,
                PaymentMethodAdditionalFeeExclTax = 0,
                TaxRates = taxTotal > 0 ? taxRate.ToString("0.####", CultureInfo.InvariantCulture) + ":" + taxTotal.ToString("0.####", CultureInfo.InvariantCulture) + ";" : string.Empty,
                OrderTax = taxTotal,
                OrderDiscount = 0,
                OrderTotal = orderTotal,
                RewardPointsHistoryEntryId = null,
                RedeemedRewardPointsEntryId = null,

                CheckoutAttributeDescription = string.Join("; ", checkoutFields),
                CheckoutAttributesXml = string.Empty,

                CustomerLanguageId = context.DefaultLanguage?.Id ?? 0,
                AffiliateId = 0,
                CustomerIp = string.Empty,

                PaymentMethodSystemName = settings.PaymentMethodFromGateway && !string.IsNullOrEmpty(gateway) ?
                    CommonHelper.EnsureMaximumLength(SquarespaceMigrationDefaults.PaymentMethodGatewayPrefix + gateway, 400)! :
                    SquarespaceMigrationDefaults.PaymentMethodSystemName,
                ShippingMethod = CommonHelper.EnsureMaximumLength(shippingMethod, 400)!,
                ShippingRateComputationMethodSystemName = SquarespaceMigrationDefaults.ShippingRateComputationMethodSystemName,

                CustomValuesXml = customValues.SerializeToXml(),

                SubscriptionTransactionId = null,
                Deleted = false,
                CreatedOnUtc = json.Date("createdOn") ?? DateTime.UtcNow
            };

            // Statuses are set before the insert, so the order is stored with them in its first
            // write.
            await SetStatusesAsync(context, order, json, transactions, shippable);

            // In nopCommerce numbering mode GetCustomOrderNumber gives null, which lands in the
            // empty-number branch below.
            var customNumber = CommonHelper.EnsureMaximumLength(GetCustomOrderNumber(context, json), 400);

            if (!string.IsNullOrEmpty(customNumber))
            {
                // A taken number gets the Squarespace order id appended, capped at 390 characters
                // to leave room for a counter. If that is taken too, the suffixes -2 up to -99 are
                // tried in turn.
                if (await _orderService.GetOrderByCustomOrderNumberAsync(customNumber) != null)
                {
                    var baseNumber = CommonHelper.EnsureMaximumLength(customNumber + "-" + json.Str("id"), 390)!;
                    var unique = baseNumber;
                    var counter = 2;

                    while (counter < 100 && await _orderService.GetOrderByCustomOrderNumberAsync(unique) != null)
                    {
                        unique = baseNumber + "-" + counter.ToString(CultureInfo.InvariantCulture);
                        counter++;
                    }

                    await WarnAsync(context, $"Order number '{customNumber}' of order '{number}' is already used; the order gets the number {unique}", SquarespaceEntityType.Order, row.SourceKey);

                    customNumber = unique;
                }

                order.CustomOrderNumber = customNumber;
            }
            else
            {
                order.CustomOrderNumber = string.Empty;
            }

            // The insert gives the order its id, which the map, the generated number and the items
            // below all need.
            await _orderService.InsertOrderAsync(order);

            // This first map has an empty content hash, which marks the order as started but not
            // finished until the final map is saved.
            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Order, row.SourceKey,
                SquarespaceMigrationDefaults.OrderEntityName, order.Id, context.Run.Id, true,
                number, contentHash: string.Empty);

            // without a custom number nopCommerce numbers the order itself
            if (string.IsNullOrEmpty(order.CustomOrderNumber))
            {
                order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
                await _orderService.UpdateOrderAsync(order);
            }

            // the tax is split over the lines and rounded per line, so the computed total
            // can be a few cents off the Squarespace total
            var computedTotal = (taxesIncluded ? itemsInclusive + shippingTotal : itemsExclusive + shippingTotal + taxTotal) - discountTotal;
            // Example: inclusive items of 100 plus shipping of 5 minus a discount of 10 give 95. A
            // Squarespace total of 95.04 stays within the 0.05 tolerance, while 95.10 raises the
            // warning.
            if (Math.Abs(computedTotal - orderTotal) > 0.05m)
            {
                await WarnAsync(context, $"Order '{number}' does not match after the migration; the difference of {(orderTotal - computedTotal).ToString("0.##", CultureInfo.InvariantCulture)} {(taxesIncluded ? string.Empty : "incl. tax ")}is added to the stored totals ({computedTotal.ToString("0.##", CultureInfo.InvariantCulture)} vs. {orderTotal.ToString("0.##", CultureInfo.InvariantCulture)}).", SquarespaceEntityType.Order, row.SourceKey, order.Id);
            }
        }

        // Collects the line keys inserted in this call, so stock is adjusted only for items that
        // are new to the order.
        var insertedItems = new HashSet<string>(StringComparer.Ordinal);

        var existingItems = completing ? await _orderService.GetOrderItemsAsync(order.Id) : new List<OrderItem>();

        foreach (var item in items)
        {
            // When completing, a line whose map points at an item still on the order is skipped,
            // so items inserted before the interruption are not duplicated.
            var itemMap = completing ? await _services.MapService.GetAsync(context.StoreId, item.LineKey) : null;

            if (itemMap != null && existingItems.Any(orderItem => orderItem.Id == itemMap.NopEntityId))
                continue;

            item.Item.OrderId = order.Id;

            await _orderService.InsertOrderItemAsync(item.Item);

            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.OrderLineItem, item.LineKey,
                SquarespaceMigrationDefaults.OrderItemEntityName, item.Item.Id, context.Run.Id, true, parentNopEntityId: order.Id);

            insertedItems.Add(item.LineKey);
        }

        // Each transaction is mapped to the order, so its source key resolves to the nopCommerce
        // order.
        foreach (var transaction in transactions)
        {
            var transactionId = transaction.Str("id");

            if (!string.IsNullOrEmpty(transactionId))
            {
                await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Transaction,
                    SquarespaceKey.For(TransactionsPhase, transactionId), SquarespaceMigrationDefaults.OrderEntityName, order.Id, context.Run.Id, true,
                    parentNopEntityId: order.Id);
            }
        }

        // Notes are written for new orders and, when completing, only if the order has none yet,
        // so an interrupted run does not duplicate them. All notes carry the order's creation
        // date.
        if (settings.ImportOrderNotes && (!completing || !(await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any()))
        {
            foreach (var note in BuildNotes(context, json, items, transactions, currencyAsIs))
            {
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = note,
                    DisplayToCustomer = false,
                    CreatedOnUtc = order.CreatedOnUtc
                });
            }
        }

        // Creates nothing when shipments are off, there is no fulfillment, the shipment map exists
        // or no item ships.
        await SaveShipmentsAsync(context, order, json);

        // redeemed discounts are recorded in the discount usage history
        if (settings.RecordDiscountUsage)
        {
            // Each distinct promo code, compared ignoring case, is recorded once, and only when it
            // maps to a discount that still exists.
            foreach (var code in json.Arr("discountLines").Select(line => HtmlHelper.Code(line.Str("promoCode"))).Where(code => !string.IsNullOrEmpty(code)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var discountMap = await _services.MapService.GetBySlugAsync(context.StoreId, SquarespaceEntityType.Discount, code);

                if (discountMap == null || await _discountService.GetDiscountByIdAsync(discountMap.NopEntityId) == null)
                    continue;

                // When completing, a usage already recorded for this discount and order is not
                // added again.
                if (completing && (await _discountService.GetAllDiscountUsageHistoryAsync(discountId: discountMap.NopEntityId, orderId: order.Id, pageSize: 1)).TotalCount > 0)
                    continue;

                await _discountService.InsertDiscountUsageHistoryAsync(new DiscountUsageHistory
                {
                    DiscountId = discountMap.NopEntityId,
                    OrderId = order.Id,
                    CreatedOnUtc = order.CreatedOnUtc
                });
            }
        }

        // Stock is reduced only for open orders that are not yet shipped, and only for real
        // products whose items were inserted in this call, so a completing re-run does not take
        // stock twice.
        if (settings.AdjustStockOnOrderImport && order.OrderStatus is OrderStatus.Pending or OrderStatus.Processing &&
            order.ShippingStatus == ShippingStatus.NotYetShipped)
        {
            foreach (var item in items.Where(item => !item.IsPlaceholder && insertedItems.Contains(item.LineKey)))
            {
                await _productService.AdjustInventoryAsync(item.Product, -item.Item.Quantity, item.Item.AttributesXml, $"Committed to migrated Squarespace order {number}");
            }
        }

        // The count goes up once per order that used any placeholder, not once per placeholder
        // line.
        if (items.Any(item => item.IsPlaceholder))
            context.Bag[BagPlaceholderCount] = (context.Bag.TryGetValue(BagPlaceholderCount, out var count) && count is int placeholders ? placeholders : 0) + 1;

        // Keeps the newest order creation date seen in the run; the first order loaded sets it.
        if (context.Bag.TryGetValue(BagNewestCreatedOn, out var newest) && newest is DateTime current)
        {
            if (order.CreatedOnUtc > current)
                context.Bag[BagNewestCreatedOn] = order.CreatedOnUtc;
        }
        else
        {
            context.Bag[BagNewestCreatedOn] = order.CreatedOnUtc;
        }

        // the final map carries the content hash, which marks the order as complete
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Order, row.SourceKey,
            SquarespaceMigrationDefaults.OrderEntityName, order.Id, context.Run.Id, true, number,
            sourceModifiedUtc: modifiedOn, contentHash: hash, extraJson: new JsonObject
            {
                ["orderNumber"] = number,
                ["paymentStatus"] = json.Str("paymentStatus"),
                ["fulfillmentStatus"] = json.Str("fulfillmentStatus"),
                ["entryPoint"] = json.StrAny("entryPoint", "channel")
            }.ToJsonString());

        return LoadResult.Inserted(order.Id);
    }

    #endregion

    #region Nested types

    /// <summary>
    /// Carries an order item that is not yet inserted, together with its line key, source line,
    /// resolved product, placeholder flag, combination and whether it ships. The order loader fills
    /// OrderId and inserts the item.
    /// </summary>
    protected record PreparedItem(OrderItem Item, string LineKey, JsonElement Line, Product Product, bool IsPlaceholder,
        ProductAttributeCombination? Combination, bool Ships);

    #endregion
}
