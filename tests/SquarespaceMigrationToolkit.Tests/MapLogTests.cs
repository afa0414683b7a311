/*
 * Tests the admin pages for the migration map and the run log. Rows are written through the
 * plug-in's own services, then the grids' search forms are posted and their JSON data array, the
 * CSV export and the delete actions are read back. ImportAsync opens a scope and creates an import
 * run for store 1. It hands that run to a callback that saves map entries or log lines the way
 * migrators would, and returns the run id that later filters use. Results are compared as ordered
 * lists of one column, so each grid's newest-first order is part of every expectation. Rows left
 * over afterwards are checked with raw SQL through HostFactory.Query.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 12: the migrated-items map and the run log pages, over rows written as an import writes them.</summary>
public class MapLogTests
{
    /// <summary>
    /// Route prefixes of the two admin controllers; action names are appended to them.
    /// </summary>
    private const string Map = "/Admin/SquarespaceMigrationMap/";
    private const string Log = "/Admin/SquarespaceMigrationLog/";

    /// <summary>Creates a run and writes through the plug-in's services as the run's migrators do.</summary>
    private static Task<int> ImportAsync(HostFactory host, Func<IServiceProvider, MigrationRun, Task> write) =>
        host.WithScopeAsync(async sp =>
        {
            // Every run made here has the same shape: store 1, the Products step only, and an
            // empty JSON options object. Only the run id differs between runs.
            var run = await sp.GetRequiredService<MigrationRunService>()
                .CreateRunAsync(1, "https://shop.example", MigrationRunMode.Import, [MigrationStepType.Products], "{}", 1);
            // The callback runs in the same scope as the run creation, so it resolves the same
            // scoped services.
            await write(sp, run);
            return run.Id;
        });

    /// <summary>
    /// Loads the stored settings and overrides LogMode on that loaded object before logging. The
    /// change is never saved, so it only affects this one call. The mode defaults to All, which
    /// keeps every level.
    /// </summary>
    private static async Task LogAsync(IServiceProvider sp, int runId, MigrationStepType step, MigrationLogLevel level, string message,
        SquarespaceEntityType entityType, string gid, string details = null, MigrationLogMode mode = MigrationLogMode.All)
    {
        var settings = await sp.GetRequiredService<ISettingService>().LoadSettingAsync<SquarespaceMigrationSettings>();
        settings.LogMode = mode;
        await sp.GetRequiredService<MigrationLogService>().LogAsync(settings, runId, step, level, message, details, entityType, gid);
    }

    /// <summary>
    /// Posts a grid's search form as form fields and returns the data property of the JSON reply,
    /// which is the array of row objects.
    /// </summary>
    private static async Task<JsonElement> ListAsync(HttpClient browser, string url, Dictionary<string, string> fields)
    {
        var response = await HostFactory.PostFormAsync(browser, url, fields);
        // Parsing fails the test if the reply is not JSON, for example when a filter value is
        // rejected.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("data");
    }

    /// <summary>
    /// Turns one property of every row into a string, kept in the order the grid returned the rows.
    /// </summary>
    private static List<string> Column(JsonElement rows, string name) =>
        rows.EnumerateArray().Select(row => row.GetProperty(name).ToString()).ToList();

    /// <summary>
    /// Looks up a row id with a raw SQL where clause. Single fails the test if the clause matches
    /// no row or several rows.
    /// </summary>
    private static int Id(HostFactory host, string table, string where) =>
        Convert.ToInt32(host.Query($"select Id from {table} where {where}").Single()[0]);

    [Fact]
    public async Task MapListsFiltersLinksDeletesAndExportsMigratedItems()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        // The first run writes three rows: a product with a slug and a source path, a store page
        // mapped to a category, and an order line item saved with parent entity 20.
        var first = await ImportAsync(host, async (sp, run) =>
        {
            var maps = sp.GetRequiredService<MigrationMapService>();
            await maps.SaveAsync(1, SquarespaceEntityType.Product, "product:p1", "Product", 11, run.Id, true, "Blue-Shirt", sourcePath: "/shop/p/blue-shirt");
            await maps.SaveAsync(1, SquarespaceEntityType.StorePage, "storepage:s1", "Category", 7, run.Id, true, "shop");
            await maps.SaveAsync(1, SquarespaceEntityType.OrderLineItem, "line:o1:l1", "OrderItem", 30, run.Id, true, parentNopEntityId: 20);
        });
        // The second run adds p2 for store 1 and p3 for store 2, so the store and run filters have
        // something to exclude.
        var second = await ImportAsync(host, async (sp, run) =>
        {
            var maps = sp.GetRequiredService<MigrationMapService>();
            await maps.SaveAsync(1, SquarespaceEntityType.Product, "product:p2", "Product", 12, run.Id, true, "red-hat");
            await maps.SaveAsync(2, SquarespaceEntityType.Product, "product:p3", "Product", 13, run.Id, false, "green-scarf");
        });

        // Opening the list with a runId query string must prefill the RunId field of the search
        // form.
        var page = await browser.GetStringAsync(Map + "List?runId=" + second);
        Assert.Contains("id=\"search-form\"", page);
        // The second run's id must appear as the field's value.
        Assert.Contains($"name=\"RunId\" value=\"{second}\"", page);

        // The base filter is one entity type with a page length of 10. Each new(products) copy
        // adds more fields without changing the base.
        var products = new Dictionary<string, string> { ["EntityTypeId"] = "4", ["Length"] = "10" };
        // The same three products are narrowed step by step. With all stores the list is p3, p2,
        // p1; store 1 drops p3; store 1 together with the second run leaves only p2.
        Assert.Equal(["product:p3", "product:p2", "product:p1"], Column(await ListAsync(browser, Map + "MapList", products), "sourceKey"));
        Assert.Equal(["product:p2", "product:p1"], Column(await ListAsync(browser, Map + "MapList", new(products) { ["StoreId"] = "1" }), "sourceKey"));
        Assert.Equal(["product:p2"], Column(await ListAsync(browser, Map + "MapList", new(products) { ["StoreId"] = "1", ["RunId"] = second.ToString() }), "sourceKey"));
        // The search text matches the slug case-insensitively. The product row links to the
        // product edit page with entity id 11.
        var found = await ListAsync(browser, Map + "MapList", new() { ["SearchText"] = "blue" });
        Assert.Equal(["/Admin/Product/Edit/11"], Column(found, "nopEditUrl"));
        var firstRun = await ListAsync(browser, Map + "MapList", new() { ["RunId"] = first.ToString() });
        // The category links to its own edit page with id 7. The order line item links to the
        // order by its parent id 20, not by its own id 30.
        Assert.Equal(["/Admin/Order/Edit/20", "/Admin/Category/Edit/7", "/Admin/Product/Edit/11"], Column(firstRun, "nopEditUrl"));

        // Export accepts the grid's filters. Store 1 products give a header line plus p2 and p1,
        // quoted and newest first.
        var export = await HostFactory.PostFormAsync(browser, Map + "Export", new Dictionary<string, string>(products) { ["StoreId"] = "1" });
        Assert.Equal("text/csv", export.Content.Headers.ContentType!.MediaType);
        // Splitting on both carriage return and line feed, with empty entries removed, leaves one
        // entry per CSV line.
        var lines = (await export.Content.ReadAsStringAsync()).Trim().Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        // A UTF-8 byte order mark may come before the header, so it is stripped before the
        // comparison.
        Assert.StartsWith("Id,StoreId,EntityType", lines[0].TrimStart('\uFEFF'));
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"product:p2\"", lines[1]);
        Assert.Contains("\"product:p1\"", lines[2]);

        // A single delete by id, then a bulk delete that posts the selectedIds field twice.
        // Together they remove every product row.
        await HostFactory.PostFormAsync(browser, Map + "Delete", new Dictionary<string, string> { ["id"] = Id(host, "SquarespaceMigrationMap", "SourceKey = 'product:p1'").ToString() });
        await HostFactory.PostFormAsync(browser, Map + "DeleteSelected", [
            new("selectedIds", Id(host, "SquarespaceMigrationMap", "SourceKey = 'product:p2'").ToString()),
            new("selectedIds", Id(host, "SquarespaceMigrationMap", "SourceKey = 'product:p3'").ToString())]);
        // A bulk delete with no ids answers 204 No Content and deletes nothing.
        Assert.Equal(HttpStatusCode.NoContent, (await HostFactory.PostFormAsync(browser, Map + "DeleteSelected", [])).StatusCode);
        // Only the category row and the line item row remain; SQL sorts them by key.
        Assert.Equal(["line:o1:l1", "storepage:s1"], host.Query("select SourceKey from SquarespaceMigrationMap order by SourceKey").Select(r => (string)r[0]));
    }

    [Fact]
    public async Task MapSearchTextMatchesIdsKeysSlugsAndPathsAndExportDefusesFormulas()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await ImportAsync(host, async (sp, run) =>
        {
            var maps = sp.GetRequiredService<MigrationMapService>();
            // The product key has mixed case, a slug and a JSON extra value. The page's source
            // path starts with an equals sign, for the export check. The discount has entity id 40
            // and the order entity id 21.
            await maps.SaveAsync(1, SquarespaceEntityType.Product, "product:AbC", "Product", 12, run.Id, true, "Blue-Shirt", extraJson: "{\"a\":\"b\"}");
            await maps.SaveAsync(1, SquarespaceEntityType.Page, "page:x9", "Topic", 5, run.Id, true, sourcePath: "=cmd|'/c calc'!A1");
            await maps.SaveAsync(1, SquarespaceEntityType.Discount, "discount:d12", "Discount", 40, run.Id, true);
            await maps.SaveAsync(1, SquarespaceEntityType.Order, "order:o7", "Order", 21, run.Id, true);
        });

        async Task<List<string>> SearchAsync(string text) =>
            Column(await ListAsync(browser, Map + "MapList", new() { ["SearchText"] = text }), "sourceKey");
        // Searching 12 matches the product by its entity id 12 and the discount by the d12 in its
        // key. This shows entity ids and source keys are both searched.
        Assert.Equal(["discount:d12", "product:AbC"], await SearchAsync("12"));
        Assert.Equal(["product:AbC"], await SearchAsync("AbC"));
        // The case differs from the stored slug and the row still matches.
        Assert.Equal(["product:AbC"], await SearchAsync("BLUE-shirt"));
        // calc occurs only in the page's source path, which shows paths are searched as well.
        Assert.Equal(["page:x9"], await SearchAsync("calc"));
        // The page row maps to a Topic, so it links to the topic edit page with id 5.
        Assert.Equal(["/Admin/Topic/Edit/5"], Column(await ListAsync(browser, Map + "MapList", new() { ["SearchText"] = "x9" }), "nopEditUrl"));
        Assert.Equal(["/Admin/Order/Edit/21"], Column(await ListAsync(browser, Map + "MapList", new() { ["SearchText"] = "o7" }), "nopEditUrl"));
        // A Discount row gets no edit link: nopEditUrl comes back as JSON null rather than as a
        // URL.
        Assert.Equal(JsonValueKind.Null, (await ListAsync(browser, Map + "MapList", new() { ["SearchText"] = "d12" }))[0].GetProperty("nopEditUrl").ValueKind);

        // Read as raw bytes and decoded here so the byte order mark stays in the string and can be
        // asserted.
        var csv = Encoding.UTF8.GetString(await (await HostFactory.PostFormAsync(browser, Map + "Export", [])).Content.ReadAsByteArrayAsync());
        Assert.StartsWith("\uFEFFId,", csv);
        // The value starting with an equals sign is written with a leading apostrophe inside its
        // quotes. The quotes inside the JSON extra are doubled, as CSV quoting requires.
        Assert.Contains("\"'=cmd|'/c calc'!A1\"", csv);
        Assert.Contains("\"{\"\"a\"\":\"\"b\"\"}\"", csv);
    }

    [Fact]
    public async Task LogListsFiltersViewsDeletesAndClearsLines()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        // The first run writes three lines across two steps and three levels; only the failed
        // product line carries details.
        var first = await ImportAsync(host, async (sp, run) =>
        {
            await LogAsync(sp, run.Id, MigrationStepType.Products, MigrationLogLevel.Info, "Imported product", SquarespaceEntityType.Product, "product:p1");
            await LogAsync(sp, run.Id, MigrationStepType.Products, MigrationLogLevel.Error, "Product failed", SquarespaceEntityType.Product, "product:p2", "stack of the failure");
            await LogAsync(sp, run.Id, MigrationStepType.Customers, MigrationLogLevel.Warning, "Customer skipped", SquarespaceEntityType.Profile, "profile:c1");
        });
        // A second run writes one more line, which the run filter must leave out.
        await ImportAsync(host, (sp, run) =>
            LogAsync(sp, run.Id, MigrationStepType.Orders, MigrationLogLevel.Error, "Order failed", SquarespaceEntityType.Order, "order:o1"));
        // Moves the second run's line to a fixed past timestamp so the date filters can tell it
        // apart from the lines just written.
        await host.WithScopeAsync(async sp =>
        {
            var logs = sp.GetRequiredService<IRepository<MigrationLog>>();
            var old = logs.Table.Single(line => line.Message == "Order failed");
            old.CreatedOnUtc = new DateTime(2024, 3, 10, 12, 0, 0, DateTimeKind.Utc);
            await logs.UpdateAsync(old);
            return 0;
        });

        var page = await browser.GetStringAsync(Log + "List");
        Assert.Contains("id=\"search-form\"", page);
        // The step filter offers the step names as options.
        Assert.Contains(">Customers</option>", page);

        async Task<List<string>> SearchAsync(Dictionary<string, string> fields) =>
            Column(await ListAsync(browser, Log + "LogList", fields), "message");
        // The run id alone returns its three lines newest first. Adding a step keeps the two
        // product lines, and adding a level on top keeps only the failure.
        var run = new Dictionary<string, string> { ["RunId"] = first.ToString() };
        Assert.Equal(["Customer skipped", "Product failed", "Imported product"], await SearchAsync(run));
        Assert.Equal(["Product failed", "Imported product"], await SearchAsync(new(run) { ["StepTypeId"] = "3" }));
        Assert.Equal(["Product failed"], await SearchAsync(new(run) { ["StepTypeId"] = "3", ["LogLevelId"] = "30" }));
        // The entity type filter and a search on the entity key both find lines across all runs.
        Assert.Equal(["Customer skipped"], await SearchAsync(new() { ["EntityTypeId"] = "9" }));
        Assert.Equal(["Imported product"], await SearchAsync(new() { ["SearchText"] = "product:p1" }));
        // CreatedTo includes the whole of its day, so the moved line, written at noon on that day,
        // matches. A CreatedFrom of yesterday returns only the three recent lines.
        Assert.Equal(["Order failed"], await SearchAsync(new() { ["CreatedFrom"] = "2024-03-01", ["CreatedTo"] = "2024-03-10" }));
        Assert.Equal(["Customer skipped", "Product failed", "Imported product"], await SearchAsync(new() { ["CreatedFrom"] = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd") }));

        var failed = Id(host, "SquarespaceMigrationLog", "Message = 'Product failed'");
        // The view page shows the details text, the entity key and the level name.
        var view = await browser.GetStringAsync(Log + "View/" + failed);
        Assert.Contains("stack of the failure", view);
        Assert.Contains("product:p2", view);
        Assert.Contains(">Error</dd>", view);

        // Deleting redirects back, and following the Location header shows the confirmation
        // message.
        var deleted = await HostFactory.PostFormAsync(browser, Log + "Delete", new Dictionary<string, string> { ["id"] = failed.ToString() });
        Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
        Assert.Contains("The log entry has been deleted.", await browser.GetStringAsync(deleted.Headers.Location!.OriginalString));
        // A bulk delete of the remaining first-run lines leaves only the second run's line.
        await HostFactory.PostFormAsync(browser, Log + "DeleteSelected", [
            new("selectedIds", Id(host, "SquarespaceMigrationLog", "Message = 'Imported product'").ToString()),
            new("selectedIds", Id(host, "SquarespaceMigrationLog", "Message = 'Customer skipped'").ToString())]);
        Assert.Equal(["Order failed"], host.Query("select Message from SquarespaceMigrationLog").Select(r => (string)r[0]));

        // ClearAll removes every log line, whatever run it belongs to.
        await HostFactory.PostFormAsync(browser, Log + "ClearAll", []);
        Assert.Empty(host.Query("select Id from SquarespaceMigrationLog"));
    }

    [Fact]
    public async Task LogModeKeepsOnlyTheChosenLevelsAndMissingLinesLeadBackToTheList()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await ImportAsync(host, async (sp, run) =>
        {
            // Each of the four levels is logged under all three modes, twelve calls in all.
            foreach (var level in new[] { MigrationLogLevel.Debug, MigrationLogLevel.Info, MigrationLogLevel.Warning, MigrationLogLevel.Error })
            {
                await LogAsync(sp, run.Id, MigrationStepType.Site, level, "all " + level, SquarespaceEntityType.Site, "site");
                await LogAsync(sp, run.Id, MigrationStepType.Site, level, "warnings " + level, SquarespaceEntityType.Site, "site", mode: MigrationLogMode.WarningsAndErrors);
                await LogAsync(sp, run.Id, MigrationStepType.Site, level, "errors " + level, SquarespaceEntityType.Site, "site", mode: MigrationLogMode.ErrorsOnly);
            }
        });
        // All mode keeps four lines, warnings mode keeps Warning and Error, and errors mode keeps
        // only Error, which makes seven. Sorting by message keeps the order stable.
        Assert.Equal(["all Debug", "all Error", "all Info", "all Warning", "errors Error", "warnings Error", "warnings Warning"],
            host.Query("select Message from SquarespaceMigrationLog order by Message").Select(r => (string)r[0]));

        // Viewing a missing log id redirects to the list instead of failing.
        var missing = await browser.GetAsync(Log + "View/9999");
        Assert.Equal(HttpStatusCode.Redirect, missing.StatusCode);
        Assert.EndsWith("/SquarespaceMigrationLog/List", missing.Headers.Location!.OriginalString);
        // An empty bulk delete answers 204, and deleting a missing id still redirects. Neither
        // touches the seven stored lines.
        Assert.Equal(HttpStatusCode.NoContent, (await HostFactory.PostFormAsync(browser, Log + "DeleteSelected", [])).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await HostFactory.PostFormAsync(browser, Log + "Delete", new Dictionary<string, string> { ["id"] = "9999" })).StatusCode);
        Assert.Equal(7, host.Query("select Id from SquarespaceMigrationLog").Count);
    }
}
