/*
 * Drives the plug-in's admin settings page through an in-process host the way an admin's browser
 * would. Each test loads the page, scrapes the fields of the settings form, changes a few and
 * posts the whole form back. Results are checked in the rendered HTML and also straight in the
 * Setting table through SQL, so a save is shown to reach the database and not only the re-rendered
 * form. Store scope is switched by inserting a second store and saving the admin's scope
 * attribute, which the next page request then picks up. Uploads are files in a folder that all
 * hosts share, so tests that inspect uploads delete it first.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 4: the settings page shows, saves and validates the settings, takes the two uploads and serves the debug log.</summary>
public class SettingsTests
{
    /// <summary>
    /// Route prefix of the settings controller; action names such as Configure, UploadSiteExport,
    /// DeleteUpload, GetLogFile and ClearLogFile are appended to it.
    /// </summary>
    private const string Page = "/Admin/SquarespaceMigrationSettings/";

    /// <summary>
    /// A minimal WXR export with one page, two posts (the first carrying one comment) and one
    /// attachment, which the upload summary must count as 2 posts, 1 pages, 1 comments, 1
    /// attachments.
    /// </summary>
    private const string Wxr = """
        <?xml version="1.0" encoding="UTF-8"?>
        <rss version="2.0" xmlns:content="http://purl.org/rss/1.0/modules/content/" xmlns:wp="http://wordpress.org/export/1.2/">
        <channel>
          <title>Plant shop</title>
          <link>https://plants.example.com</link>
          <wp:base_site_url>https://plants.example.com</wp:base_site_url>
          <item><title>About</title><wp:post_id>1</wp:post_id><wp:post_type>page</wp:post_type><content:encoded><![CDATA[<p>Hi</p>]]></content:encoded></item>
          <item><title>First</title><wp:post_id>2</wp:post_id><wp:post_type>post</wp:post_type><wp:comment><wp:comment_id>7</wp:comment_id></wp:comment></item>
          <item><title>Second</title><wp:post_id>3</wp:post_id><wp:post_type>post</wp:post_type></item>
          <item><title>fern.jpg</title><wp:post_id>4</wp:post_id><wp:post_type>attachment</wp:post_type></item>
        </channel>
        </rss>
        """;

    /// <summary>
    /// Products CSV with the expected headers. Product p1 has two variant rows and p2 has one,
    /// giving 2 products and 3 variants, and the assignments Plants/Ferns and Plants count as 2
    /// categories.
    /// </summary>
    private const string Csv = """
        Action Product ID,Variant ID,Product Type,Product Page,Link,Product Name,Visible,Category Assignments,SKU,Price,Option Name 1,Option Value 1
        p1,v1,PHYSICAL,shop,fern,Fern,Yes,Plants/Ferns,F-S,10.00,Size,Small
        p1,v2,PHYSICAL,shop,fern,Fern,Yes,Plants/Ferns,F-L,15.00,Size,Large
        p2,v3,PHYSICAL,shop,moss,Moss,Yes,Plants,M-1,5.00,,
        """;

    #region Browser helpers

    /// <summary>
    /// Only fields inside the form with id settings-form are collected, so other forms on the page
    /// are never posted along.
    /// </summary>
    private static List<KeyValuePair<string, string>> FormFields(string page) => HostFactory.FormFields(page, "settings-form");

    /// <summary>The value the page shows for a field (the first one posted under its name).</summary>
    private static string Shown(string page, string name) => FormFields(page).FirstOrDefault(f => f.Key == name).Value;

    /// <summary>
    /// Changes the list in place and returns it. Every field with the name is removed before the
    /// new value is appended, so a name posted twice, such as a checkbox and its hidden companion,
    /// ends with one value. Example: [A=1, A=2, B=3] with (A, 9) becomes [B=3, A=9].
    /// </summary>
    private static List<KeyValuePair<string, string>> With(List<KeyValuePair<string, string>> fields, params (string Name, string Value)[] changes)
    {
        foreach (var (name, value) in changes)
        {
            fields.RemoveAll(f => f.Key == name);
            fields.Add(new(name, value));
        }

        return fields;
    }

    private static Task<string> ShowAsync(HttpClient browser) => browser.GetStringAsync(Page + "Configure");

    private static async Task<string> SaveAsync(HttpClient browser, params (string Name, string Value)[] changes)
    {
        // Reloads the page first so the post carries every field as currently shown, including the
        // store scope, then adds a field named save as the pressed button would.
        var response = await HostFactory.PostFormAsync(browser, Page + "Configure", With(FormFields(await ShowAsync(browser)), [.. changes, ("save", "")]));
        // A save answers with the page itself rather than a redirect, and a refused save does too,
        // carrying its validation messages.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Posts the whole settings form with a chosen file to an upload button's action.</summary>
    private static async Task<string> UploadAsync(HttpClient browser, string action, string input, string fileName, string content)
    {
        var page = await ShowAsync(browser);
        // Proves the page really renders a button posting to this action before the file is posted
        // straight to it.
        Assert.Contains($"formaction=\"{Page}{action}\"", page);
        return await HostFactory.UploadAsync(browser, action, input, fileName, content);
    }

    /// <summary>
    /// Cuts one upload's summary block out of the page; in these tests kind 1 is the site export
    /// and kind 2 the products CSV. The lazy match stops at the first closing div, so any nested
    /// div would cut the block short.
    /// </summary>
    private static string Upload(string page, int kind) =>
        Regex.Match(page, $"<div id=\"upload-{kind}\">.*?</div>", RegexOptions.Singleline).Value;

    /// <summary>
    /// Per-store upload folder under the output directory; the tests use 1 for the store that
    /// exists from the start.
    /// </summary>
    private static string UploadFolder(int storeId) =>
        Path.Combine(AppContext.BaseDirectory, "plugins", "melvevo.squarespacemigrationtoolkit", storeId.ToString());

    /// <summary>Uploads are files under the host's folder, shared by the hosts of all tests: start without any.</summary>
    private static void DeleteAllUploads()
    {
        // The parent of all per-store folders, so every store's uploads go in one delete.
        var folder = Path.GetDirectoryName(UploadFolder(1))!;
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    /// <summary>Adds a second store and chooses it as the admin's store scope, as the store-scope switcher does.</summary>
    private static Task<int> ChooseSecondStoreAsync(HostFactory host)
    {
        // Inserted with raw SQL on the host's database file, bypassing the services, so the new
        // store's id has to be read back afterwards.
        host.Query("insert into Store (Name, Url, DefaultLanguageId, DisplayOrder) values ('Second store', 'http://second.example.com/', 0, 2)");
        return host.WithScopeAsync(async sp =>
        {
            // The highest Id is the store just inserted, since tests run one at a time and nothing
            // else adds stores.
            var storeId = Convert.ToInt32(host.Query("select max(Id) from Store").Single()[0]);
            var admin = await sp.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            // Saving this attribute on the current customer is what makes later page requests load
            // and save values for storeId instead of for all stores.
            await sp.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(admin, StoreContext.StoreScopeConfigurationAttribute, storeId);
            return storeId;
        });
    }

    /// <summary>
    /// Setting names are stored lower-cased behind the settings class prefix, and StoreId 0 holds
    /// the value for all stores. Returns null when no row exists, which is how a removed store
    /// override shows.
    /// </summary>
    private static string Stored(HostFactory host, string name, int storeId = 0) =>
        host.Query($"select Value from Setting where Name = 'squarespacemigrationsettings.{name.ToLowerInvariant()}' and StoreId = {storeId}")
            .Select(row => (string)row[0]).SingleOrDefault();

    #endregion

    [Fact]
    public async Task ConfigureShowsEverySettingItsListsAndTheUploads()
    {
        // Starts without uploads so both summaries must say No file uploaded.
        DeleteAllUploads();
        using var host = new HostFactory();
        var browser = host.Browser();
        await host.WithScopeAsync(async sp =>
        {
            // A tax category and a warehouse are added so their names have to appear in the page's
            // drop-down lists.
            await sp.GetRequiredService<IRepository<TaxCategory>>().InsertAsync(new TaxCategory { Name = "Books tax" });
            await sp.GetRequiredService<IRepository<Warehouse>>().InsertAsync(new Warehouse { Name = "North warehouse" });
            var settingService = sp.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SquarespaceMigrationSettings>();
            settings.RequestsPerMinute = 123;
            settings.OrderNumberPrefix = "SQ-";
            await settingService.SaveSettingAsync(settings);
            return 0;
        });

        var page = await ShowAsync(browser);
        // Every writable scalar property declared on the model must be posted as a field, apart
        // from the excluded names and the Hide flags, so a setting the view forgets to render
        // fails here.
        var settingNames = typeof(ConfigurationModel).GetProperties()
            .Where(p => p.DeclaringType == typeof(ConfigurationModel) && p.CanWrite && !p.Name.EndsWith("_OverrideForStore")
                        && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)))
            .Select(p => p.Name)
            .Except(["UploadStoreId", "UrlMappingRules", "UrlMappingIgnoredCount", "IsConfigured"])
            .Where(name => !name.StartsWith("Hide"))
            .ToList();
        var names = FormFields(page).Select(f => f.Key).ToHashSet();
        Assert.All(settingNames, name => Assert.Contains(name, names));
        Assert.Equal("123", Shown(page, "RequestsPerMinute"));
        Assert.Equal("SQ-", Shown(page, "OrderNumberPrefix"));
        // With the scope set to all stores the page renders no override flags at all.
        Assert.DoesNotContain(names, name => name.EndsWith("_OverrideForStore"));
        // Entries of the lists filled from the store's data and from the plug-in's choices; each
        // must appear somewhere in the page.
        foreach (var item in new[] { "Books tax", "North warehouse", "Default template", "English", "Registered", "Random Password No Email", "301 Moved permanently" })
            Assert.Contains(item, page);
        Assert.Contains("No file uploaded.", Upload(page, 1));
        Assert.Contains("No file uploaded.", Upload(page, 2));

        var storeId = await ChooseSecondStoreAsync(host);
        await host.WithScopeAsync(async sp =>
        {
            var settingService = sp.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SquarespaceMigrationSettings>(storeId);
            settings.RequestsPerMinute = 77;
            // Only RequestsPerMinute gets a store value, so its flag is the one expected to be on
            // below.
            await settingService.SaveSettingAsync(settings, x => x.RequestsPerMinute, storeId);
            return 0;
        });
        page = await ShowAsync(browser);
        Assert.Equal(storeId.ToString(), Shown(page, "ActiveStoreScopeConfiguration"));
        Assert.Equal("77", Shown(page, "RequestsPerMinute"));
        var flags = FormFields(page).Where(f => f.Key.EndsWith("_OverrideForStore")).ToList();
        // Each setting outside this exception list must carry an override flag in store scope; the
        // listed names are rendered without one.
        Assert.All(settingNames.Except(["ActiveStoreScopeConfiguration", "showDebugInfo", "StaleAfterMinutes", "AutoResumeAfterRestart",
            "StagingRetentionDays", "PasswordRecoveryBatchSize", "LogRetentionDays"]), name => Assert.Contains(flags, f => f.Key == name + "_OverrideForStore"));
        // Only the flag of a setting that has a stored value for the store posts true.
        Assert.Equal(["RequestsPerMinute_OverrideForStore"], flags.Where(f => f.Value == "true").Select(f => f.Key));
    }

    [Fact]
    public async Task SaveStoresThePostedValuesForAllStoresOrForOneStoreWithItsOverrides()
    {
        using var host = new HostFactory();
        var browser = host.Browser();

        var page = await SaveAsync(browser, ("RequestsPerMinute", "150"), ("ImportTags", "false"), ("SiteUrl", "Plants.Example.com/shop"),
            ("ApiKey", ApiStandIn.Key), ("UrlMappingsText", "/old -> /new"), ("PasswordModeId", "20"), ("FixedPassword", "secret1"),
            ("OrdersFromDate", "2024-01-02T03:04"));
        Assert.Contains("The settings have been saved.", page);
        Assert.Equal("150", Stored(host, "RequestsPerMinute"));
        // Booleans are stored as True and False but shown as lower-case form values.
        Assert.Equal("False", Stored(host, "ImportTags"));
        Assert.Equal("https://plants.example.com", Stored(host, "SiteUrl"));
        Assert.Equal("FixedPasswordFromSetting", Stored(host, "PasswordMode"));
        page = await ShowAsync(browser);
        Assert.Equal("150", Shown(page, "RequestsPerMinute"));
        Assert.Equal("false", Shown(page, "ImportTags"));
        Assert.Equal("https://plants.example.com", Shown(page, "SiteUrl"));
        Assert.Equal(ApiStandIn.Key, Shown(page, "ApiKey"));
        Assert.Equal("/old -> /new", Shown(page, "UrlMappingsText"));
        // StartsWith, because the rendered value may carry seconds after the posted minutes.
        Assert.StartsWith("2024-01-02T03:04", Shown(page, "OrdersFromDate"));

        var storeId = await ChooseSecondStoreAsync(host);
        // A store without its own password inherits the shared one, so fixed mode passes without a password here.
        page = await SaveAsync(browser, ("RequestsPerMinute", "200"), ("RequestsPerMinute_OverrideForStore", "true"),
            ("ImportTags", "true"), ("ImportTags_OverrideForStore", "false"), ("FixedPassword", ""));
        // The values of this store-scope save are checked in the Setting rows below.
        Assert.Contains("The settings have been saved.", page);
        Assert.Equal("200", Stored(host, "RequestsPerMinute", storeId));
        // An override flag posted as false removes the store's row, so the store falls back to the
        // value for all stores.
        Assert.Null(Stored(host, "ImportTags", storeId));
        // A store-scope save leaves the rows for all stores as they were.
        Assert.Equal("150", Stored(host, "RequestsPerMinute"));
        Assert.Equal("False", Stored(host, "ImportTags"));
        page = await ShowAsync(browser);
        Assert.Equal("200", Shown(page, "RequestsPerMinute"));
        Assert.Equal("true", Shown(page, "RequestsPerMinute_OverrideForStore"));
        Assert.Equal("false", Shown(page, "ImportTags_OverrideForStore"));
    }

    [Fact]
    public async Task SaveRefusesWhatTheValidatorRefusesAndStoresOnlyTheDebugFlag()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        // Snapshot of every plug-in setting except the debug flag, used to prove that refused
        // saves store nothing else.
        var before = host.Query("select Name, Value from Setting where Name like 'squarespacemigrationsettings.%' and Name <> 'squarespacemigrationsettings.showdebuginfo' order by Name")
            .Select(row => $"{row[0]}={row[1]}").ToList();

        // Fixed password mode with an empty password is refused for all stores; the posted 99 is
        // shown back on the page but never stored.
        var page = await SaveAsync(browser, ("PasswordModeId", "20"), ("FixedPassword", ""), ("RequestsPerMinute", "99"), ("showDebugInfo", "true"));
        // The apostrophe in the validator's message reaches the page HTML-encoded.
        Assert.Contains("Fixed Password&#x27; must not be empty.", page);
        Assert.DoesNotContain("The settings have been saved.", page);
        Assert.Equal("99", Shown(page, "RequestsPerMinute"));

        // One character over the limit is enough to be refused.
        page = await SaveAsync(browser, ("UrlMappingsText", new string('x', SquarespaceMigrationDefaults.MaxUrlMappingsLength + 1)));
        Assert.Contains("The URL mappings are too long.", page);

        // Several invalid values at once, each of which must get its own message, so the validator
        // reports every failure and not just the first.
        page = await SaveAsync(browser, ("SiteUrl", "not a site"), ("ApiKey", "key"), ("StaleAfterMinutes", "0"), ("PasswordModeId", "20"), ("FixedPassword", "abc"),
            ("OrdersFromDate", "2024-02-01T00:00"), ("OrdersToDate", "2024-01-01T00:00"));
        Assert.Contains("Enter a valid site URL, e.g. https://example.com.", page);
        Assert.Contains("Enter a fixed password of at least 6 characters.", page);
        Assert.Contains("The end date must not be before the start date.", page);
        Assert.Contains("Stale after must be between 1 and 60 minutes.", page);

        var after = host.Query("select Name, Value from Setting where Name like 'squarespacemigrationsettings.%' and Name <> 'squarespacemigrationsettings.showdebuginfo' order by Name")
            .Select(row => $"{row[0]}={row[1]}").ToList();
        Assert.Equal(before, after);
        // The debug flag posted with the first refused save is stored anyway, the one value that
        // gets through.
        Assert.Equal("True", Stored(host, "showDebugInfo"));
    }

    [Fact]
    public async Task UploadSiteExportStoresItPerStoreAndShowsItsCounts()
    {
        DeleteAllUploads();
        using var host = new HostFactory();
        var browser = host.Browser();

        var page = await UploadAsync(browser, "UploadSiteExport", "siteExportFile", "plants.xml", Wxr);
        Assert.Contains("The file has been uploaded.", page);
        var upload = Upload(page, 1);
        Assert.Contains("plants.xml", upload);
        // The byte count is of the UTF-8 text as it was sent.
        Assert.Contains($">{Encoding.UTF8.GetByteCount(Wxr)}</span> bytes", upload);
        Assert.Contains("2 posts, 1 pages, 1 comments, 1 attachments", upload);
        Assert.Contains("Plant shop", upload);
        // The file is kept under a fixed name, not the name it was uploaded with.
        Assert.True(File.Exists(Path.Combine(UploadFolder(1), SquarespaceMigrationDefaults.SiteExportFileName)));
        Assert.Contains("No file uploaded.", Upload(page, 2));

        // Wrong extension, malformed XML and XML that is not WXR each give their own message while
        // the earlier upload stays shown.
        foreach (var (name, content, message) in new[]
        {
            ("plants.txt", Wxr, "The file must be a .xml file."),
            ("broken.xml", "this is not xml", "The file is not well-formed XML"),
            ("other.xml", "<?xml version=\"1.0\"?><catalog><item>1</item></catalog>", "This file is XML, but not a WXR export.")
        })
        {
            page = await UploadAsync(browser, "UploadSiteExport", "siteExportFile", name, content);
            Assert.Contains(message, page);
            Assert.Contains("plants.xml", Upload(page, 1));
        }

        var storeId = await ChooseSecondStoreAsync(host);
        // The new store scope shows no upload, because uploads are kept per store.
        Assert.Contains("No file uploaded.", Upload(await ShowAsync(browser), 1));
        page = await UploadAsync(browser, "UploadSiteExport", "siteExportFile", "second.xml", Wxr.Replace("Plant shop", "Second shop"));
        Assert.Contains("second.xml", Upload(page, 1));
        Assert.True(File.Exists(Path.Combine(UploadFolder(storeId), SquarespaceMigrationDefaults.SiteExportFileName)));
        // The second store's upload leaves the first store's file as it was.
        Assert.Contains("Plant shop", File.ReadAllText(Path.Combine(UploadFolder(1), SquarespaceMigrationDefaults.SiteExportFileName)));
    }

    [Fact]
    public async Task UploadProductsCsvShowsProductAndVariantCountsAndRefusesOtherCsv()
    {
        DeleteAllUploads();
        using var host = new HostFactory();
        var browser = host.Browser();
        // A site export is uploaded first to show that uploading the CSV keeps it.
        await UploadAsync(browser, "UploadSiteExport", "siteExportFile", "plants.xml", Wxr);

        var page = await UploadAsync(browser, "UploadProductsCsv", "productsCsvFile", "products.csv", Csv);
        Assert.Contains("The file has been uploaded.", page);
        var upload = Upload(page, 2);
        Assert.Contains("products.csv", upload);
        // Counts follow from the Csv constant: rows grouped by product id, one variant per row,
        // distinct category assignments.
        Assert.Contains("2 products, 3 variants, 2 categories", upload);
        Assert.Contains("plants.xml", Upload(page, 1));

        page = await UploadAsync(browser, "UploadProductsCsv", "productsCsvFile", "other.csv", "Name,Price\nFern,10\n");
        Assert.Contains("The CSV file does not contain the expected Squarespace headers.", page);
        // A refused CSV keeps the counts of the earlier accepted one.
        Assert.Contains("2 products, 3 variants", Upload(page, 2));
    }

    [Fact]
    public async Task DeleteUploadRemovesTheFileAndItsInfo()
    {
        DeleteAllUploads();
        using var host = new HostFactory();
        var browser = host.Browser();
        await UploadAsync(browser, "UploadSiteExport", "siteExportFile", "plants.xml", Wxr);
        var page = await UploadAsync(browser, "UploadProductsCsv", "productsCsvFile", "products.csv", Csv);
        Assert.Contains($"formaction=\"{Page}DeleteUpload?kind=1\"", page);

        // The delete answers with a redirect back to Configure, and its message appears on the
        // next page load.
        var deleted = await HostFactory.PostFormAsync(browser, Page + "DeleteUpload?kind=1", FormFields(page));
        Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
        Assert.EndsWith(Page + "Configure", deleted.Headers.Location!.OriginalString);
        page = await ShowAsync(browser);
        Assert.Contains("The uploaded file has been deleted.", page);
        Assert.Contains("No file uploaded.", Upload(page, 1));
        Assert.Contains("products.csv", Upload(page, 2));
        // The pattern matches any file whose name starts with the export's name, so files stored
        // beside it must be gone as well.
        Assert.Empty(Directory.GetFiles(UploadFolder(1), SquarespaceMigrationDefaults.SiteExportFileName + "*"));

        // A kind that isn't one goes back to the page and deletes nothing.
        Assert.Equal(HttpStatusCode.Redirect, (await HostFactory.PostFormAsync(browser, Page + "DeleteUpload?kind=0", [])).StatusCode);
        // The products CSV is still listed, so the invalid kind deleted nothing.
        Assert.Contains("products.csv", Upload(await ShowAsync(browser), 2));
    }

    [Fact]
    public async Task DebugLogFileIsDownloadedAndClearedFromTheSettingsPage()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        // The log link is only rendered while showDebugInfo is on.
        Assert.DoesNotContain("id=\"get-log-file\"", await ShowAsync(browser));
        var page = await SaveAsync(browser, ("showDebugInfo", "true"));
        Assert.Contains($"href=\"{Page}GetLogFile\"", page);
        // An upload made with the flag on writes the line checked in the download below.
        await UploadAsync(browser, "UploadSiteExport", "siteExportFile", "logged.xml", Wxr);

        // The log is sent as a plain-text file containing the upload's line.
        var download = await browser.GetAsync(Page + "GetLogFile");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal("text/plain", download.Content.Headers.ContentType!.MediaType);
        Assert.Contains("Import file 'SiteExport' uploaded: logged.xml", await download.Content.ReadAsStringAsync());

        var cleared = await HostFactory.PostFormAsync(browser, Page + "ClearLogFile", FormFields(page));
        // Clearing redirects back to Configure, and the message shows on the next page.
        Assert.Equal(HttpStatusCode.Redirect, cleared.StatusCode);
        Assert.EndsWith(Page + "Configure", cleared.Headers.Location!.OriginalString);
        Assert.Contains("The log file has been cleared.", await ShowAsync(browser));

        var empty = await browser.GetAsync(Page + "GetLogFile");
        // An empty log redirects back to the page with a message instead of sending an empty file.
        Assert.Equal(HttpStatusCode.Redirect, empty.StatusCode);
        Assert.Contains("The log file is empty.", await ShowAsync(browser));

        // With the flag off the page writes nothing to the log.
        await SaveAsync(browser, ("showDebugInfo", "false"));
        await UploadAsync(browser, "UploadSiteExport", "siteExportFile", "quiet.xml", Wxr);
        // Still a redirect, so the upload made with the flag off left the log empty.
        Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync(Page + "GetLogFile")).StatusCode);
    }
}
