/*
 * Runs order and discount imports through the dashboard against ApiStandIn, then checks the
 * resulting nopCommerce rows with raw SQL. Each test may edit ApiStandIn's JSON data files for its
 * own case. EditData rewrites one file in place and returns a Restore that writes the original
 * text back on dispose. Each edit is held by a using declaration that lasts the whole test.
 * RunStepsAsync returns the run status as JSON. Step picks one step from it by name, and Counts
 * formats that step as status succeeded/skipped/failed, which is the form the results are compared
 * in.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 8: order and discount import, run from the dashboard against the API stand-in.</summary>
public class OrderTests
{
    private const MigrationStepType Site = MigrationStepType.Site, Categories = MigrationStepType.Categories,
        Products = MigrationStepType.Products, Customers = MigrationStepType.Customers,
        Discounts = MigrationStepType.Discounts, Orders = MigrationStepType.Orders;

    /// <summary>Changes a file of the test's copy of the stand-in data until the result is disposed.</summary>
    private static IDisposable EditData(string resource, Func<string, string> change)
    {
        _ = ApiStandIn.Url; // the copy of the data is made when the stand-in starts
        // Each resource is one JSON file named after it in ApiStandIn.DataFolder.
        var path = Path.Combine(ApiStandIn.DataFolder, resource + ".json");
        // The original text is kept in memory so dispose writes back exactly what was there, even
        // after a change that reformats the file.
        var original = File.ReadAllText(path);
        File.WriteAllText(path, change(original));
        return new Restore(() => File.WriteAllText(path, original));
    }

    /// <summary>
    /// Overload for structural edits. It parses the file as JSON, lets the callback change the tree
    /// in place and writes it back compacted. Restore still uses the original text.
    /// </summary>
    private static IDisposable EditData(string resource, Action<JsonNode> edit) => EditData(resource, text =>
    {
        var node = JsonNode.Parse(text)!;
        edit(node);
        return node.ToJsonString();
    });

    /// <summary>
    /// Runs the restore action on dispose. Using declarations dispose in reverse order, so a host
    /// declared after its data edits is disposed before the files are restored.
    /// </summary>
    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    /// <summary>
    /// Finds the single array element with the given id. Single fails the test if the id is missing
    /// or repeated.
    /// </summary>
    private static JsonNode Item(JsonNode list, string id) => list.AsArray().Single(item => (string)item!["id"] == id)!;

    private static JsonElement Step(JsonElement status, MigrationStepType step) =>
        status.GetProperty("steps").EnumerateArray().Single(s => s.GetProperty("name").GetString() == step.ToString());

    /// <summary>
    /// For example, a step that completed with four imported, none skipped and none failed reads
    /// "Completed 4/0/0".
    /// </summary>
    private static string Counts(JsonElement step) =>
        $"{step.GetProperty("status").GetString()} {step.GetProperty("succeeded").GetInt32()}/{step.GetProperty("skipped").GetInt32()}/{step.GetProperty("failed").GetInt32()}";

    private static object Scalar(HostFactory host, string sql) => host.Query(sql).Single()[0];

    /// <summary>
    /// Converts each first-column value with the invariant culture, so numbers read back from
    /// SQLite compare as fixed text.
    /// </summary>
    private static List<string> Column(HostFactory host, string sql) =>
        host.Query(sql).Select(row => Convert.ToString(row[0], System.Globalization.CultureInfo.InvariantCulture)).ToList();

    /// <summary>
    /// Log messages in insertion order, by id.
    /// </summary>
    private static List<string> Logs(HostFactory host) => Column(host, "select Message from SquarespaceMigrationLog order by Id");

    [Fact]
    public async Task ImportOrdersWithCustomersItemsTotalsShipmentsAndPayments()
    {
        // two donations, so the transactions outnumber the orders
        using var transactions = EditData("transactions", list =>
        {
            // Clones the first order's transaction twice under new ids. Each clone gets a donation
            // id and loses its sales order id, so it belongs to no order.
            foreach (var id in new[] { "doc-gift-1", "doc-gift-2" })
            {
                var donation = Item(list, "doc-1001").DeepClone();
                donation["id"] = id;
                donation["donationId"] = id;
                donation.AsObject().Remove("salesOrderId");
                list.AsArray().Add(donation);
            }
        });
        using var host = new HostFactory();
        // Configures the import with default settings.
        await host.ConfigureAsync();

        // Orders need the earlier steps, so that customers and products exist to link the orders
        // to.
        var status = await host.RunStepsAsync(Site, Categories, Products, Customers, Orders);

        // Four orders succeed out of four extracted, so the two extra transactions add no orders.
        Assert.Equal("Completed 4/0/0", Counts(Step(status, Orders)));
        Assert.Equal(4, Step(status, Orders).GetProperty("extracted").GetInt32());

        // order numbers from Squarespace with the prefix; customers linked, the guest profile as its guest customer
        var orders = host.Query("select o.CustomOrderNumber, c.Email, o.OrderStatusId, o.ShippingStatusId, o.PaymentStatusId from \"Order\" o " +
            "join Customer c on c.Id = o.CustomerId order by o.Id");
        // Each row joins the order number with its SQ- prefix, the customer's email and the three
        // status ids, separated by spaces.
        Assert.Equal(["SQ-1001 ada@example.com 30 30 30", "SQ-1002 grace@example.com 30 10 30", "SQ-1003 alan@example.com 40 10 30",
            "SQ-1004 ada@example.com 20 20 30"], orders.Select(row => string.Join(" ", row)));

        // totals, tax, shipping, discount and payment of 1001
        var first = host.Query("select OrderSubtotalExclTax, OrderShippingExclTax, OrderSubTotalDiscountExclTax, OrderTax, OrderTotal, " +
            "CustomerCurrencyCode, CardType, CaptureTransactionId, PaidDateUtc, ShippingMethod, CheckoutAttributeDescription, PaymentMethodSystemName, CustomValuesXml, " +
            "BillingAddressId, ShippingAddressId, Id from \"Order\" where CustomOrderNumber = 'SQ-1001'").Single();
        // The first five columns are compared as decimals: subtotal 76, shipping 8, discount 7.6,
        // tax 5.1 and total 81.5. These agree, since 76 + 8 − 7.6 + 5.1 = 81.5.
        Assert.Equal([76m, 8m, 7.6m, 5.1m, 81.5m], first[..5].Select(Convert.ToDecimal));
        // Columns 5 to 10 of the row are compared as strings. The payment method system name and
        // the custom values XML follow separately.
        Assert.Equal(["USD", "VISA", "ext-pay-1001", "2025-06-10 12:00:05.000", "Flat rate", "Gift message: Happy birthday"],
            first[5..11].Select(Convert.ToString));
        Assert.EndsWith("STRIPE", (string)first[11]);
        Assert.Contains("<value>FULFILLED</value>", (string)first[12]);
        // The billing and shipping address ids taken from the order row are used to read both
        // addresses back.
        Assert.Equal("Ada Lovelace 12 Harbor St Portland 04101", string.Join(" ", host.Query($"select FirstName, LastName, Address1, City, ZipPostalCode from Address where Id = {first[13]}").Single()));
        Assert.Equal("Portland", Scalar(host, $"select City from Address where Id = {first[14]}"));

        // items: variants as the product's combinations, the retired product as an unpublished placeholder
        Assert.Equal(["SQ-1001 Stoneware Mug MUG-BLUE 2 48", "SQ-1001 Stoneware Mug MUG-RED 1 28", "SQ-1002 Wheel Throwing Workshop  1 85",
                "SQ-1003 Gift Card  1 50", "SQ-1004 Retired Vase  1 48"],
            host.Query("select o.CustomOrderNumber, p.Name, coalesce(c.Sku, ''), i.Quantity, i.PriceExclTax from OrderItem i join \"Order\" o on o.Id = i.OrderId " +
                "join Product p on p.Id = i.ProductId left join ProductAttributeCombination c on c.ProductId = p.Id and c.AttributesXml = i.AttributesXml order by i.Id")
                .Select(row => string.Join(" ", row)));
        // A product no longer in the catalogue appears on its order line as a placeholder that
        // keeps its SKU and is left unpublished.
        Assert.Equal("SQ-VASE-OLD 0", string.Join(" ", host.Query("select Sku, Published from Product where Name = 'Retired Vase'").Single()));

        // notes, the shipment of the fulfilment with its tracking, the payment of the transaction
        var notes = Column(host, $"select Note from OrderNote where OrderId = {first[15]}");
        Assert.Contains("Internal note: Wrapped as a gift", notes);
        Assert.Contains("Discounts: Summer sale (SUMMER10): 7.60 USD", notes);
        // Only the start is compared, so the rest of the payment note may vary.
        Assert.Contains(notes, note => note.StartsWith("Payment STRIPE: 2025-06-10T12:00:05.000Z 81.50 USD"));
        Assert.Contains(Column(host, "select Note from OrderNote n join \"Order\" o on o.Id = n.OrderId where o.CustomOrderNumber = 'SQ-1003'"),
            note => note.StartsWith("Refunds: 2025-06-16"));
        // One shipment for the fulfilled order. Its three units match the order's lines of two
        // blue mugs and one red mug, since 2 + 1 = 3.
        var shipment = host.Query("select Id, OrderId, TrackingNumber, ShippedDateUtc from Shipment").Single();
        Assert.Equal($"{first[15]} 9400100000000000000001 2025-06-12 09:00:00.000", string.Join(" ", shipment[1..]));
        Assert.Equal("3", Scalar(host, $"select sum(Quantity) from ShipmentItem where ShipmentId = {shipment[0]}").ToString());
        // The tracking URL is stored as a generic attribute of the shipment, not on the shipment
        // row.
        Assert.StartsWith("https://tools.usps.com/", (string)Scalar(host, $"select Value from GenericAttribute where KeyGroup = 'Shipment' and EntityId = {shipment[0]}"));

        // a second run finds the orders imported and adds none
        status = await host.RunStepsAsync(Site, Orders);
        Assert.Equal("Completed 0/4/0", Counts(Step(status, Orders)));
        Assert.Equal(4L, Scalar(host, "select count(*) from \"Order\""));
        Assert.Equal(5L, Scalar(host, "select count(*) from OrderItem"));
    }

    /// <summary>The sample's two discounts (one limited to 100 uses) plus one limited to products, one expired and one of free shipping.</summary>
    private static IDisposable MoreDiscounts() => EditData("discounts", discounts =>
    {
        var list = discounts.AsArray();
        // Gives the sample's fixed-amount discount an overall use limit of 100.
        Item(list, "disc-ten-off")["overallRedemptionLimit"] = 100;
        // This discount is restricted to two products, only one of which is imported, to test both
        // the product mapping and the report of the missing one.
        list.Add(new JsonObject
        {
            ["id"] = "disc-mugs", ["name"] = "Mug lovers", ["code"] = "MUGS20", ["type"] = "CODE", ["trigger"] = "CODE_REQUIRED",
            ["criteria"] = "CATEGORY", ["productIds"] = new JsonArray("prod-mug", "prod-gone"), ["percentageOffForProducts"] = 20,
            ["status"] = "ACTIVE", ["singleUsePerCustomer"] = true, ["overallRedemptionLimit"] = 5,
            ["enabledOn"] = "2025-06-01T00:00:00.000Z", ["disabledOn"] = "2099-01-01T00:00:00.000Z", ["modifiedOn"] = "2025-05-20T10:00:00.000Z"
        });
        // An expired discount with status PAST whose end has passed, imported only when
        // ImportExpiredDiscounts is on.
        list.Add(new JsonObject
        {
            ["id"] = "disc-spring", ["name"] = "Spring sale", ["code"] = "SPRING5", ["type"] = "CODE", ["trigger"] = "CODE_REQUIRED",
            ["criteria"] = "ALL", ["percentageOffForProducts"] = 5, ["status"] = "PAST", ["singleUsePerCustomer"] = false,
            ["enabledOn"] = "2025-03-01T00:00:00.000Z", ["disabledOn"] = "2025-04-01T00:00:00.000Z", ["modifiedOn"] = "2025-04-01T00:00:00.000Z"
        });
        // A free-shipping discount. The log assertion below shows it is reported rather than
        // imported.
        list.Add(new JsonObject
        {
            ["id"] = "disc-ship", ["name"] = "Free shipping", ["code"] = "SHIPFREE", ["type"] = "FREE_SHIPPING", ["trigger"] = "CODE_REQUIRED",
            ["criteria"] = "ALL", ["status"] = "ACTIVE", ["modifiedOn"] = "2025-04-01T00:00:00.000Z"
        });
    });

    [Fact]
    public async Task ImportDiscountsWithCodesValuesDatesLimitsProductsAndUsage()
    {
        using var data = MoreDiscounts();
        using var host = new HostFactory();
        await host.ConfigureAsync();

        var status = await host.RunStepsAsync(Site, Products, Discounts, Orders);

        // Five discounts in the data: three are imported and two are skipped.
        Assert.Equal("Completed 3/2/0", Counts(Step(status, Discounts)));
        // Each row joins name, type id, coupon flag, code, percentage flag, percentage, amount,
        // start, end, limitation id, limitation count and active flag. Coded discounts carry their
        // code in the name.
        Assert.Equal(["Summer sale (SUMMER10) 20 1 SUMMER10 1 10 0 2025-06-01 00:00:00.000  0 0 1",
                "$10 off every order 20 0  0 0 10 2025-07-01 00:00:00.000  15 100 1",
                "Mug lovers (MUGS20) 2 1 MUGS20 1 20 0 2025-06-01 00:00:00.000 2099-01-01 00:00:00.000 25 1 1"],
            host.Query("select Name, DiscountTypeId, RequiresCouponCode, coalesce(CouponCode, ''), UsePercentage, DiscountPercentage, DiscountAmount, " +
                "StartDateUtc, coalesce(EndDateUtc, ''), DiscountLimitationId, LimitationTimes, IsActive from Discount order by Id")
                .Select(row => string.Join(" ", row)));

        // the restricted discount is linked to the imported mug; the product that was not imported is reported
        Assert.Equal("Stoneware Mug", Scalar(host, "select p.Name from DiscountProductMapping m join Product p on p.Id = m.EntityId " +
            "join Discount d on d.Id = m.DiscountId where d.CouponCode = 'MUGS20'"));
        // Log messages are read in insertion order for the two report checks below.
        var logs = Logs(host);
        Assert.Contains("Discount \"Mug lovers\": 1 restricted product(s) were not imported and were not mapped onto the nopCommerce discount.", logs);
        Assert.Contains(logs, log => log.StartsWith("Discount \"Free shipping\" type FREE_SHIPPING: Squarespace promotes free shipping"));

        // the redeemed code is recorded on the order that used it
        Assert.Equal("SQ-1001 SUMMER10", string.Join(" ", host.Query("select o.CustomOrderNumber, d.CouponCode from DiscountUsageHistory h " +
            "join \"Order\" o on o.Id = h.OrderId join Discount d on d.Id = h.DiscountId").Single()));
    }

    [Fact]
    public async Task SettingsLeaveOutCancelledTestUnpaidAndOutOfRangeOrdersAndKeepExpiredDiscounts()
    {
        // 1002 becomes a test order; a fifth order is unpaid, a sixth one older than the date range
        using var orders = EditData("orders", list =>
        {
            // Marks 1002 as a test order. Two clones of 1001 become 1005, which is unpaid, and
            // 999, which is created before the configured date range.
            Item(list, "ord-1002")["testmode"] = true;
            var unpaid = Item(list, "ord-1001").DeepClone();
            unpaid["id"] = "ord-1005";
            unpaid["orderNumber"] = "1005";
            unpaid["paymentStatus"] = "PENDING";
            var old = Item(list, "ord-1001").DeepClone();
            old["id"] = "ord-0999";
            old["orderNumber"] = "999";
            old["createdOn"] = "2025-05-01T12:00:00.000Z";
            old["modifiedOn"] = "2025-05-01T12:00:00.000Z";
            list.AsArray().Add(unpaid);
            list.AsArray().Add(old);
        });
        using var discounts = MoreDiscounts();
        using var host = new HostFactory();
        // Turns every order filter on, switches to nopCommerce numbering, disables placeholders,
        // keeps expired discounts and stops recording usage.
        await host.ConfigureAsync(s =>
        {
            s.ImportCancelledOrders = false;
            s.ImportTestOrders = false;
            s.ImportUnpaidOrders = false;
            s.OrdersFromDateUtc = new DateTime(2025, 6, 1);
            s.OrdersToDateUtc = new DateTime(2025, 6, 30);
            s.OrderNumberMode = OrderNumberMode.NopGenerated;
            s.PlaceholderProductsForDeletedProducts = false;
            s.ImportExpiredDiscounts = true;
            s.RecordDiscountUsage = false;
        });

        // The Orders step runs without Products or Customers, so the order items find no products
        // to link to.
        var status = await host.RunStepsAsync(Site, Discounts, Orders);

        // only 1001 is imported, numbered by nopCommerce; its products were not imported and get no placeholder
        Assert.Equal("Completed 1/4/0", Counts(Step(status, Orders)));
        // Succeeded plus skipped equals the five extracted orders. The four skip reasons come from
        // the staging rows and are sorted in memory, so their order does not matter.
        Assert.Equal(5, Step(status, Orders).GetProperty("extracted").GetInt32());
        Assert.Equal(["canceled order", "outside the configured order date range", "test mode order", "unpaid order"],
            Column(host, "select Error from SquarespaceMigrationStaging where Error is not null and SourceKey like 'orders:%' order by Id").Order().ToList());
        var order = host.Query("select Id, CustomOrderNumber, CustomValuesXml from \"Order\"").Single();
        // With NopGenerated numbering, the custom order number equals the order id. The
        // Squarespace number 1001 is kept in the custom values.
        Assert.Equal(order[0].ToString(), order[1]);
        Assert.Contains("<value>1001</value>", (string)order[2]);
        // No items are written, because their products are missing and placeholders are off.
        Assert.Equal(0L, Scalar(host, "select count(*) from OrderItem"));
        Assert.Contains("Product 'Stoneware Mug' of order '1001' was not found and no placeholder was created.", Logs(host));

        // the expired discount is imported inactive; no usage is recorded
        Assert.Equal("Completed 4/1/0", Counts(Step(status, Discounts)));
        // The expired discount is imported but inactive, bringing the discount step to four
        // imported and one skipped.
        Assert.Equal("0", Scalar(host, "select IsActive from Discount where CouponCode = 'SPRING5'").ToString());
        Assert.Equal(0L, Scalar(host, "select count(*) from DiscountUsageHistory"));
    }

    [Fact]
    public async Task OrdersInACurrencyTheStoreLacksFollowUnknownCurrencyMode()
    {
        // the store sells in pounds, which nopCommerce does not have
        var pounds = new Func<string, IDisposable>(resource => EditData(resource, text => text.Replace("\"USD\"", "\"GBP\"")));
        using var website = pounds("website");
        using var orders = pounds("orders");
        using var transactions = pounds("transactions");
        using var host = new HostFactory();

        // In FailStep mode the Orders step ends Skipped and writes no orders. Only the SUMMER10
        // discount is present afterwards.
        await host.ConfigureAsync(s => s.UnknownCurrencyMode = UnknownCurrencyMode.FailStep);
        var status = await host.RunStepsAsync(Site, Discounts, Orders);

        Assert.Equal("Skipped", Step(status, Orders).GetProperty("status").GetString());
        Assert.Equal(0L, Scalar(host, "select count(*) from \"Order\""));
        Assert.Equal(["SUMMER10"], Column(host, "select coalesce(CouponCode, Name) from Discount"));

        // Switching the mode on the same host and running Orders again imports all four orders at
        // rate 1. Totals stay in GBP without conversion, and a note on the order says so.
        await host.ConfigureAsync(s => s.UnknownCurrencyMode = UnknownCurrencyMode.UsePrimaryRate1);
        status = await host.RunStepsAsync(Site, Orders);

        Assert.Equal("Completed 4/0/0", Counts(Step(status, Orders)));
        Assert.Equal("GBP 1 81.5", string.Join(" ", host.Query("select CustomerCurrencyCode, CurrencyRate, OrderTotal from \"Order\" where CustomOrderNumber = 'SQ-1001'").Single()));
        Assert.Contains("Orders are kept in the currency they were recorded in (GBP), matching the Squarespace store currency; no currency conversion is applied.",
            Column(host, "select Note from OrderNote"));
    }
}
