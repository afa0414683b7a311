/*
 * Integration tests that drive the migration plug-in's undo and clear features through its admin
 * endpoints on a HostFactory host, then check the database with raw SQL. Each test builds a fresh
 * host and configures it. Some tests first add records the admin made, which the undo tests expect
 * to survive. They then run import steps, start an undo or clear through a form post and wait
 * until that run ends. The helpers below turn query rows into space-joined strings, so whole
 * tables can be compared with one assertion.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Menus;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 11: undo a run, undo all runs and clear the store, started from the dashboard after an import.</summary>
public class UndoClearTests
{
    /// <summary>
    /// Short aliases for the step types, so the RunStepsAsync calls below stay on one line.
    /// </summary>
    private const MigrationStepType Categories = MigrationStepType.Categories, Products = MigrationStepType.Products,
        Customers = MigrationStepType.Customers, Orders = MigrationStepType.Orders, Pages = MigrationStepType.Pages, Posts = MigrationStepType.Posts, Redirects = MigrationStepType.Redirects;

    /// <summary>
    /// Route prefix of the run controller; action names such as Undo, UndoAll, ClearStore and View
    /// are appended to it.
    /// </summary>
    private const string Run = "/Admin/SquarespaceMigrationRun/";

    /// <summary>A site export with the shipping policy page, which the Pages step writes over the stock ShippingInfo topic, and a post.</summary>
    private const string SiteExport = """
        <?xml version="1.0" encoding="UTF-8"?>
        <rss version="2.0" xmlns:content="http://purl.org/rss/1.0/modules/content/" xmlns:wp="http://wordpress.org/export/1.2/">
        <channel>
          <title>Harbor Pottery</title>
          <item>
            <title>Shipping</title>
            <wp:post_id>11</wp:post_id>
            <wp:post_type>page</wp:post_type>
            <wp:post_name>shipping</wp:post_name>
            <wp:post_status>publish</wp:post_status>
            <content:encoded><![CDATA[<p>We ship in five days.</p>]]></content:encoded>
          </item>
          <item>
            <title>Spring kiln opening</title>
            <wp:post_id>20</wp:post_id>
            <wp:post_type>post</wp:post_type>
            <wp:post_name>spring-kiln-opening</wp:post_name>
            <wp:post_status>publish</wp:post_status>
            <content:encoded><![CDATA[<p>The kiln opens.</p>]]></content:encoded>
          </item>
        </channel>
        </rss>
        """;

    /// <summary>A product and a customer the admin made in the store, and a redirect rule the admin added.</summary>
    private static async Task MakeAdminRecordsAsync(HostFactory host)
    {
        // The scope callback has to return a value, so it returns 0, which is ignored.
        await host.WithScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IProductService>().InsertProductAsync(new Product { Name = "Admin mug", Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
            await sp.GetRequiredService<ICustomerService>().InsertCustomerAsync(new Customer { Email = "walk-in@example.com", Active = true, CustomerGuid = Guid.NewGuid(), CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow });
            return 0;
        });
        // The rule goes through the admin's own create form, so it belongs to no migration run.
        await HostFactory.PostFormAsync(host.Browser(), "/Admin/SquarespaceMigrationRedirect/Create", new Dictionary<string, string>
        {
            ["StoreId"] = "1", ["SourcePath"] = "/admin-rule", ["TargetUrl"] = "/elsewhere", ["StatusCode"] = "301", ["IsActive"] = "true", ["save"] = ""
        });
    }

    /// <summary>Posts a dashboard action that starts a run, and waits for that run; returns its status JSON.</summary>
    private static async Task<JsonElement> StartAndWaitAsync(HostFactory host, string action, Dictionary<string, string> fields)
    {
        var browser = host.Browser();
        // The action answers with JSON carrying success, message and runId; on failure the
        // assertion shows the message.
        var started = JsonDocument.Parse(await (await HostFactory.PostFormAsync(browser, Run + action, fields)).Content.ReadAsStringAsync()).RootElement;
        Assert.True(started.GetProperty("success").GetBoolean(), started.GetProperty("message").GetString());
        return await HostFactory.WaitForRunAsync(browser, started.GetProperty("runId").GetInt32());
    }

    /// <summary>
    /// Each row becomes its column values joined by spaces, formatted in the invariant culture so
    /// numbers read the same on any machine; a row ("SQ-1001", 1) becomes "SQ-1001 1".
    /// </summary>
    private static List<string> Rows(HostFactory host, string sql) =>
        host.Query(sql).Select(row => string.Join(" ", row.Select(value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)))).ToList();

    /// <summary>
    /// Newest run id; ClearStore answers with a redirect and no JSON, so tests that start it look
    /// up its run this way.
    /// </summary>
    private static int LastRunId(HostFactory host) => Convert.ToInt32(host.Query("select max(Id) from SquarespaceMigrationRun").Single()[0]);

    /// <summary>
    /// Single throws unless the query yields exactly one row, so it also asserts the row count.
    /// </summary>
    private static string Scalar(HostFactory host, string sql) => Rows(host, sql).Single();

    /// <summary>
    /// Undo and clear runs are expected to report exactly one step; Single throws otherwise.
    /// </summary>
    private static JsonElement Step(JsonElement status) => status.GetProperty("steps").EnumerateArray().Single();

    /// <summary>The field a page's Undo posts carry once the admin ticks its Hard delete checkbox.</summary>
    private static KeyValuePair<string, string> HardDeleteTicked(string page)
    {
        // Finds the checkbox whose label reads Hard delete, allowing one extra input between the
        // box and its label; the backreference makes sure the label's for attribute points at that
        // same box. The form field name is read from the page and not written into the test.
        var box = Regex.Match(page, "<input type=\"checkbox\"[^>]* id=\"(?<id>[^\"]+)\" name=\"(?<name>[^\"]+)\"[^>]*>(?:<input[^>]*>)? <label for=\"\\k<id>\">Hard delete</label>");
        Assert.True(box.Success, "the page has no Hard delete checkbox");
        return new(box.Groups["name"].Value, "true");
    }

    /// <summary>
    /// Formats a step's succeeded, updated and failed counts as "s/u/f", so "9/1/0" means nine
    /// succeeded, one updated and none failed.
    /// </summary>
    private static string Counts(JsonElement step) =>
        $"{step.GetProperty("succeeded").GetInt32()}/{step.GetProperty("updated").GetInt32()}/{step.GetProperty("failed").GetInt32()}";

    /// <summary>
    /// Imports in two runs, undoes only the second, and checks that its rows are soft-deleted or
    /// removed, that the overwritten topic gets its body back, and that run 1 and the admin's
    /// records stay.
    /// </summary>
    [Fact]
    public async Task UndoRunRemovesWhatThatRunMadeRestoresWhatItOverwroteAndLeavesTheRest()
    {
        using var host = new HostFactory();
        // This slug matches the wp:post_name of the first item in SiteExport, so the Pages step
        // writes that page over the ShippingInfo topic.
        await host.ConfigureAsync(s => s.ShippingPageSlug = "shipping");
        await MakeAdminRecordsAsync(host);
        // The topic's body before any import, kept for comparison after the undo.
        var stockShipping = Scalar(host, "select Body from Topic where SystemName = 'ShippingInfo'");

        var first = await host.RunStepsAsync(Categories, Products);
        // The site export is uploaded between the runs; only the second run has a Pages step that
        // reads it.
        Assert.Contains("The file has been uploaded.", await HostFactory.UploadAsync(host.Browser(), "UploadSiteExport", "siteExportFile", "site.xml", SiteExport));
        var second = await host.RunStepsAsync(Customers, Orders, Pages, Redirects);
        Assert.Equal("Completed Completed", $"{first.GetProperty("status").GetString()} {second.GetProperty("status").GetString()}");
        Assert.Equal("<p>We ship in five days.</p>", Scalar(host, "select Body from Topic where SystemName = 'ShippingInfo'"));
        // Map rows of run 1, recorded now to prove later that undoing run 2 left them alone.
        var firstRunMaps = Rows(host, $"select Id from SquarespaceMigrationMap where CreatedByRunId = {first.GetProperty("id").GetInt32()}");

        var undo = await StartAndWaitAsync(host, "Undo", new() { ["id"] = second.GetProperty("id").GetInt32().ToString() });

        Assert.Equal("Completed", undo.GetProperty("status").GetString());
        Assert.Equal("9/1/0", Counts(Step(undo))); // 4 orders, 3 customers, a subscription, a placeholder product; the topic restored

        // run 2's orders, customers and placeholder product are deleted (soft), its subscriptions removed
        Assert.Equal(["SQ-1001 1", "SQ-1002 1", "SQ-1003 1", "SQ-1004 1"], Rows(host, "select CustomOrderNumber, Deleted from \"Order\" order by Id"));
        // Ordered by Id, so the two customers made before the import come first and stay
        // undeleted.
        Assert.Equal(["admin@yourstore.com 0", "walk-in@example.com 0", "grace@example.com 1", "alan@example.com 1", "ada@example.com 1"],
            Rows(host, "select Email, Deleted from Customer order by Id"));
        Assert.Empty(Rows(host, "select Id from NewsLetterSubscription"));

        // run 1's catalogue and the admin's product stay
        Assert.Equal(["Admin mug 0", "Stoneware Mug 0", "Wheel Throwing Workshop 0", "Gift Card 0", "Glaze Recipe Guide 0", "Retired Vase 1"],
            Rows(host, "select Name, Deleted from Product order by Id"));
        // Both categories come from run 1, so undoing run 2 leaves them undeleted.
        Assert.Equal(["0", "0"], Rows(host, "select Deleted from Category"));

        // the stock topic the policy page wrote over has its own body back
        Assert.Equal(stockShipping, Scalar(host, "select Body from Topic where SystemName = 'ShippingInfo'"));

        // run 2's redirects and map rows are gone; the admin's rule and run 1's map rows stay
        Assert.Equal(["/admin-rule"], Rows(host, "select SourcePath from SquarespaceMigrationRedirect"));
        // Equality means every map row of run 2 is gone and every row of run 1 is still there.
        Assert.Equal(firstRunMaps, Rows(host, "select Id from SquarespaceMigrationMap"));
    }

    /// <summary>
    /// Undoes every import run at once with Hard delete ticked, and checks that the imported rows
    /// are removed from their tables outright while the admin's records stay.
    /// </summary>
    [Fact]
    public async Task UndoAllWithHardDeleteDeletesWhatEveryImportRunMade()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync(s => s.PasswordMode = PasswordMode.RandomPasswordAndQueuePasswordRecovery);
        await MakeAdminRecordsAsync(host);
        Assert.Equal("Completed", (await host.RunStepsAsync(Categories, Products)).GetProperty("status").GetString());
        Assert.Equal("Completed", (await host.RunStepsAsync(Customers, Orders, Redirects)).GetProperty("status").GetString());

        // The dashboard HTML is fetched only to read the name of the Hard delete field.
        var dashboard = await host.Browser().GetStringAsync(Run + "Index");
        // UndoAll is sent no run id; the ticked checkbox is its only field.
        var undo = await StartAndWaitAsync(host, "UndoAll", new([HardDeleteTicked(dashboard)]));

        Assert.Equal("Completed", undo.GetProperty("status").GetString());
        // Besides the status, no item of the step may have failed.
        Assert.Equal(0, Step(undo).GetProperty("failed").GetInt32());

        // the rows of both runs are deleted with their items, shipments, addresses, pictures, attributes and links:
        // the orders go first, so their products are in no order any more and are deleted too
        foreach (var table in new[] { "Category", "\"Order\"", "OrderItem", "OrderNote", "Shipment", "ShipmentItem", "Address", "CustomerAddressMapping",
                     "Picture", "ProductPicture", "ProductCategory", "NewsLetterSubscription", "GenericAttribute", "SquarespaceMigrationMap" })
            Assert.True(Rows(host, $"select Id from {table}").Count == 0, table);

        // what the admin made stays
        Assert.Equal(["Admin mug 0"], Rows(host, "select Name, Deleted from Product"));
        // Only these two customers are left, and neither is soft-deleted, so the imported
        // customers were removed and not just flagged.
        Assert.Equal(["admin@yourstore.com 0", "walk-in@example.com 0"], Rows(host, "select Email, Deleted from Customer order by Id"));
        Assert.Equal(["/admin-rule"], Rows(host, "select SourcePath from SquarespaceMigrationRedirect"));
    }

    /// <summary>
    /// Clears the store after a full import and checks the data that goes, the data that stays, and
    /// each phase's log line.
    /// </summary>
    [Fact]
    public async Task ClearStoreRunsItsPhasesAndRemovesTheStoreDataAndMigrationRecords()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync();
        await MakeAdminRecordsAsync(host);
        await host.WithScopeAsync(async sp =>
        {
            // Two menus exist before the import so the test can later check that clearing leaves
            // them as they were, with their Published values.
            await sp.GetRequiredService<IRepository<Menu>>().InsertAsync(new Menu { Name = "Categories", MenuType = MenuType.Main, DisplayAllCategories = true });
            await sp.GetRequiredService<IRepository<Menu>>().InsertAsync(new Menu { Name = "Main menu", MenuType = MenuType.Main, Published = true });
            return 0;
        });
        Assert.Equal("Completed", (await host.RunStepsAsync(Categories, Products, Customers, Orders)).GetProperty("status").GetString());

        var browser = host.Browser();
        // ClearStore answers with a redirect and no JSON, so the run id comes from LastRunId.
        Assert.Equal(System.Net.HttpStatusCode.Redirect, (await HostFactory.PostFormAsync(browser, Run + "ClearStore", [])).StatusCode);
        var clearId = LastRunId(host);
        var clear = await HostFactory.WaitForRunAsync(browser, clearId);

        Assert.Equal("Clear Completed", $"{clear.GetProperty("mode").GetString()} {clear.GetProperty("status").GetString()}");

        // the store's catalogue, orders, content and customers are gone, all but the administrator
        foreach (var table in new[] { "Category", "Product", "ProductCategory", "Picture", "\"Order\"", "OrderItem", "Shipment", "ShipmentItem", "Topic",
                     "NewsLetterSubscription", "CustomerAddressMapping" })
            Assert.True(Rows(host, $"select Id from {table}").Count == 0, table);
        // Unlike undo, clearing also removes the walk-in customer the admin made; only the
        // administrator is left.
        Assert.Equal(["admin@yourstore.com"], Rows(host, "select Email from Customer"));
        // the store's own menus are back as they were
        Assert.Equal(["Categories 0 0", "Main menu 1 0"], Rows(host, "select Name, Published, Deleted from Menu order by Id"));

        // the plug-in's migration records are gone, but for the clear run's own
        Assert.Empty(Rows(host, "select Id from SquarespaceMigrationMap union all select Id from SquarespaceMigrationStaging"));
        // Run rows of the imports are gone; only the clear run's own row is left.
        Assert.Equal([$"{clearId}"], Rows(host, "select Id from SquarespaceMigrationRun"));
        Assert.Equal([$"{clearId}"], Rows(host, "select distinct RunId from SquarespaceMigrationLog union select distinct RunId from SquarespaceMigrationStep"));

        // each phase reports what it deleted in the run's log
        var logs = Rows(host, $"select Message from SquarespaceMigrationLog where RunId = {clearId} order by Id");
        // Lines that contain ": " are cut at the first colon to get the phase name, and Distinct
        // keeps first-seen order, so this checks both which phases ran and their order; "Sales:
        // Orders deleted=4." yields "Sales".
        Assert.Equal(["Imported content", "Sales", "Content", "Catalog", "Customers", "Migration records"],
            logs.Where(line => line.Contains(": ")).Select(line => line[..line.IndexOf(':')]).Distinct());
        // The count line has no colon, so the phase check above skips it.
        Assert.Contains("Clear remaining object count is 16.", logs);
        // The step's expected count matches the remaining count in the log.
        Assert.Equal(16, Step(clear).GetProperty("expected").GetInt32());
        Assert.Contains("Sales: Orders deleted=4.", logs);
        // Six products are the admin's mug plus the five products the import brings in.
        Assert.Contains("Catalog: Imported customer addresses deleted=2, Products deleted=6, Categories deleted=2.", logs);
        // Four customers are the three imported ones plus the walk-in; the administrator is kept.
        Assert.Contains("Customers: customer=4.", logs);
    }

    /// <summary>
    /// Starts an undo from the Undo button on a single run's page with Hard delete ticked, and
    /// checks that the run's catalogue rows are removed.
    /// </summary>
    [Fact]
    public async Task HardUndoFromTheRunPageDeletesTheRunsRows()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync();
        var run = await host.RunStepsAsync(Categories, Products);
        var page = await host.Browser().GetStringAsync(Run + "View/" + run.GetProperty("id").GetInt32());
        // The Undo button's data-url holds the full action path.
        var undoUrl = Regex.Match(page, "data-action=\"Undo\" data-url=\"([^\"]+)\"").Groups[1].Value;

        // The Run prefix is cut off because StartAndWaitAsync adds it again; the id and the Hard
        // delete field are posted together.
        var undo = await StartAndWaitAsync(host, undoUrl[Run.Length..], new([new("id", run.GetProperty("id").GetInt32().ToString()), HardDeleteTicked(page)]));

        Assert.Equal("Completed", undo.GetProperty("status").GetString());
        // Counting rows and not a Deleted flag shows the rows were removed outright.
        foreach (var table in new[] { "Product", "Category", "ProductCategory", "Picture", "SquarespaceMigrationMap" })
            Assert.True(Rows(host, $"select Id from {table}").Count == 0, table);
    }

    /// <summary>
    /// Imports, clears the store and imports again, and checks that the second import gets exactly
    /// the same slugs.
    /// </summary>
    [Fact]
    public async Task ImportAfterClearStoreGetsTheSameSlugs()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await host.ConfigureAsync();
        Assert.Contains("The file has been uploaded.", await HostFactory.UploadAsync(browser, "UploadSiteExport", "siteExportFile", "site.xml", SiteExport));
        // Only slugs of entities that have a migration map row are compared, so slugs of stock
        // records are left out; the sort makes the two lists comparable.
        const string migratedSlugs = "select u.EntityName, u.Slug from UrlRecord u where exists (select 1 from SquarespaceMigrationMap m " +
            "where m.NopEntityName = u.EntityName and m.NopEntityId = u.EntityId) order by u.EntityName, u.Slug";
        Assert.Equal("Completed", (await host.RunStepsAsync(Categories, Products, Pages, Posts)).GetProperty("status").GetString());
        var first = Rows(host, migratedSlugs);
        Assert.Contains("BlogPost spring-kiln-opening", first);
        Assert.Contains("Product stoneware-mug", first);

        await HostFactory.PostFormAsync(browser, Run + "ClearStore", []);
        Assert.Equal("Completed", (await HostFactory.WaitForRunAsync(browser, LastRunId(host))).GetProperty("status").GetString());
        // Clearing removes the URL records of these entity types, so the same slugs are free for
        // the next import.
        Assert.Empty(Rows(host, "select EntityName, Slug from UrlRecord where EntityName in ('Product', 'Category', 'Topic', 'BlogPost')"));

        Assert.Equal("Completed", (await host.RunStepsAsync(Categories, Products, Pages, Posts)).GetProperty("status").GetString());
        // Equality shows the second import got every slug of the first one back.
        Assert.Equal(first, Rows(host, migratedSlugs));
    }
}
