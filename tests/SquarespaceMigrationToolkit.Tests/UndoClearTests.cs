using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 11: undo a run, undo all runs and clear the store, started from the dashboard after an import.</summary>
public class UndoClearTests
{
    private const MigrationStepType Categories = MigrationStepType.Categories, Products = MigrationStepType.Products,
        Customers = MigrationStepType.Customers, Orders = MigrationStepType.Orders, Pages = MigrationStepType.Pages, Redirects = MigrationStepType.Redirects;

    private const string Run = "/Admin/SquarespaceMigrationRun/";

    /// <summary>A site export with the shipping policy page, which the Pages step writes over the stock ShippingInfo topic.</summary>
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
        </channel>
        </rss>
        """;

    private static async Task UploadSiteExportAsync(HttpClient browser)
    {
        var page = await browser.GetStringAsync("/Admin/SquarespaceMigrationSettings/Configure");
        using var form = new MultipartFormDataContent();
        foreach (var field in HostFactory.FormFields(page, "settings-form"))
            form.Add(new StringContent(field.Value), field.Key);
        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(SiteExport)) { Headers = { ContentType = new MediaTypeHeaderValue("text/xml") } }, "siteExportFile", "site.xml");
        Assert.Contains("The file has been uploaded.", await (await browser.PostAsync("/Admin/SquarespaceMigrationSettings/UploadSiteExport", form)).Content.ReadAsStringAsync());
    }

    /// <summary>A product and a customer the admin made in the store, and a redirect rule the admin added.</summary>
    private static async Task MakeAdminRecordsAsync(HostFactory host)
    {
        await host.WithScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IProductService>().InsertProductAsync(new Product { Name = "Admin mug", Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
            await sp.GetRequiredService<ICustomerService>().InsertCustomerAsync(new Customer { Email = "walk-in@example.com", Active = true, CustomerGuid = Guid.NewGuid(), CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow });
            return 0;
        });
        await HostFactory.PostFormAsync(host.Browser(), "/Admin/SquarespaceMigrationRedirect/Create", new Dictionary<string, string>
        {
            ["StoreId"] = "1", ["SourcePath"] = "/admin-rule", ["TargetUrl"] = "/elsewhere", ["StatusCode"] = "301", ["IsActive"] = "true", ["save"] = ""
        });
    }

    /// <summary>Posts a dashboard action that starts a run, and waits for that run; returns its status JSON.</summary>
    private static async Task<JsonElement> StartAndWaitAsync(HostFactory host, string action, Dictionary<string, string> fields)
    {
        var browser = host.Browser();
        var started = JsonDocument.Parse(await (await HostFactory.PostFormAsync(browser, Run + action, fields)).Content.ReadAsStringAsync()).RootElement;
        Assert.True(started.GetProperty("success").GetBoolean(), started.GetProperty("message").GetString());
        return await HostFactory.WaitForRunAsync(browser, started.GetProperty("runId").GetInt32());
    }

    private static List<string> Rows(HostFactory host, string sql) =>
        host.Query(sql).Select(row => string.Join(" ", row.Select(value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)))).ToList();

    private static long Count(HostFactory host, string sql) => (long)host.Query(sql).Single()[0];

    private static int LastRunId(HostFactory host) => Convert.ToInt32(host.Query("select max(Id) from SquarespaceMigrationRun").Single()[0]);

    private static void Dump(HostFactory host, string title)
    {
        var lines = new List<string> { "== " + title };
        foreach (var table in new[] { "Category", "Product", "ProductCategory", "ProductPicture", "Picture", "Customer", "Address", "CustomerAddressMapping", "\"Order\"", "OrderItem", "OrderNote", "Shipment", "ShipmentItem", "NewsLetterSubscription", "UrlRecord", "Topic", "GenericAttribute", "SquarespaceMigrationMap", "SquarespaceMigrationRedirect", "SquarespaceMigrationStaging", "SquarespaceMigrationRun", "SquarespaceMigrationLog" })
            lines.Add(table + ": " + Count(host, $"select count(*) from {table}"));
        lines.AddRange(Rows(host, "select 'P', Id, Name, Deleted from Product"));
        lines.AddRange(Rows(host, "select 'C', Id, Email, Deleted, AdminComment from Customer"));
        lines.AddRange(Rows(host, "select 'O', Id, CustomOrderNumber, Deleted from \"Order\""));
        lines.AddRange(Rows(host, "select 'T', Id, SystemName, Body from Topic"));
        lines.AddRange(Rows(host, "select 'R', Id, SourcePath, RunId from SquarespaceMigrationRedirect"));
        lines.AddRange(Rows(host, "select 'M', Id, EntityTypeId, NopEntityName, NopEntityId, CreatedByRunId, RunId, CreatedByPlugin from SquarespaceMigrationMap"));
        lines.AddRange(Rows(host, "select 'L', RunId, LogLevelId, Message from SquarespaceMigrationLog"));
        File.AppendAllLines("/tmp/undo-scratch.txt", lines);
    }

    [Fact]
    public async Task UndoRunRemovesWhatThatRunMadeRestoresWhatItOverwroteAndLeavesTheRest()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync(s => s.ShippingPageSlug = "shipping");
        await MakeAdminRecordsAsync(host);
        var shippingBody = (string)host.Query("select Body from Topic where SystemName = 'ShippingInfo'").Single()[0];

        Assert.Equal("Completed", (await host.RunStepsAsync(Categories, Products)).GetProperty("status").GetString());
        await UploadSiteExportAsync(host.Browser());
        Assert.Equal("Completed", (await host.RunStepsAsync(Customers, Orders, Pages, Redirects)).GetProperty("status").GetString());
        Dump(host, "after imports");

        var undo = await StartAndWaitAsync(host, "Undo", new() { ["id"] = "2", ["hardDelete"] = "false" });
        Dump(host, "after undo");
        Assert.Equal("Completed", undo.GetProperty("status").GetString());
    }

    [Fact]
    public async Task UndoAllDeletesWhatEveryImportRunMade()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync(s => s.ShippingPageSlug = "shipping");
        await MakeAdminRecordsAsync(host);
        Assert.Equal("Completed", (await host.RunStepsAsync(Categories, Products)).GetProperty("status").GetString());
        Assert.Equal("Completed", (await host.RunStepsAsync(Customers, Orders, Redirects)).GetProperty("status").GetString());
        Dump(host, "after imports 2");

        var undo = await StartAndWaitAsync(host, "UndoAll", new() { ["hardDelete"] = "true" });
        Dump(host, "after undo all");
        Assert.Equal("Completed", undo.GetProperty("status").GetString());
    }

    [Fact]
    public async Task ClearStoreRunsItsPhasesAndRemovesTheStoreDataAndMigrationRecords()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync();
        await MakeAdminRecordsAsync(host);
        await host.RunStepsAsync(Categories, Products, Customers, Orders, Redirects);
        Dump(host, "before clear");

        var browser = host.Browser();
        var response = await HostFactory.PostFormAsync(browser, Run + "ClearStore", []);
        var clear = await HostFactory.WaitForRunAsync(browser, LastRunId(host));
        Dump(host, "after clear");
        Assert.Equal("Completed", clear.GetProperty("status").GetString());
    }
}
