/*
 * Drives the migration plugin's redirect feature end to end through an in-process host. The
 * Redirects step builds rules from the settings' mapping text and from imported entities, the
 * storefront answers old paths with those rules, and the admin controller lists, edits, tests,
 * refreshes and deletes them. Each test builds its own HostFactory, so database and settings start
 * fresh. Helpers post admin forms through the host's browser client and read results back as JSON
 * from the controller or with raw SQL through host.Query. Some tests write rows straight into the
 * table to reach states the admin forms do not produce, then check how the cache and storefront
 * react.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Seo;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 10: redirects imported by the Redirects step, answered on the storefront and kept on the admin pages.</summary>
public class RedirectTests
{
    /// <summary>
    /// Route prefix of the redirect admin controller; every action name used below is appended to
    /// it.
    /// </summary>
    private const string Admin = "/Admin/SquarespaceMigrationRedirect/";

    /// <summary>
    /// Posts the Create form for store 1 with an active rule; the empty save field plays the submit
    /// button. An accepted rule answers 302 and a refused one 200 with the form again, which is how
    /// the tests tell them apart.
    /// </summary>
    private static async Task<HttpResponseMessage> CreateRuleAsync(HttpClient browser, string source, string target, int statusCode = 301) =>
        await HostFactory.PostFormAsync(browser, Admin + "Create", new Dictionary<string, string>
        {
            ["StoreId"] = "1", ["SourcePath"] = source, ["TargetUrl"] = target, ["StatusCode"] = statusCode.ToString(), ["IsActive"] = "true", ["save"] = ""
        });

    /// <summary>
    /// Only for actions that answer JSON: JsonDocument.Parse throws if the body is an HTML page
    /// instead.
    /// </summary>
    private static async Task<JsonElement> PostJsonAsync(HttpClient browser, string action, Dictionary<string, string> fields)
    {
        var response = await HostFactory.PostFormAsync(browser, Admin + action, fields);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Single throws unless exactly one rule has this source path. The path is spliced into the SQL
    /// text, so it must contain no single quote.
    /// </summary>
    private static int RuleId(HostFactory host, string source) =>
        Convert.ToInt32(host.Query($"select Id from SquarespaceMigrationRedirect where SourcePath = '{source}'").Single()[0]);

    /// <summary>A site export with one page and one post.</summary>
    private const string SiteExport = """
        <?xml version="1.0" encoding="UTF-8"?>
        <rss version="2.0" xmlns:content="http://purl.org/rss/1.0/modules/content/" xmlns:wp="http://wordpress.org/export/1.2/">
        <channel>
          <title>Harbor Pottery</title>
          <link>https://www.harborpottery.example</link>
          <item>
            <title>About us</title>
            <link>https://www.harborpottery.example/about-us</link>
            <wp:post_id>10</wp:post_id>
            <wp:post_type>page</wp:post_type>
            <wp:post_name>about-us</wp:post_name>
            <wp:post_status>publish</wp:post_status>
            <content:encoded><![CDATA[<p>We throw pots.</p>]]></content:encoded>
          </item>
          <item>
            <title>Spring kiln opening</title>
            <link>https://www.harborpottery.example/journal/spring-kiln-opening</link>
            <wp:post_id>20</wp:post_id>
            <wp:post_type>post</wp:post_type>
            <wp:post_name>spring-kiln-opening</wp:post_name>
            <wp:post_status>publish</wp:post_status>
            <wp:post_date_gmt>2024-03-05 10:00:00</wp:post_date_gmt>
            <content:encoded><![CDATA[<p>The kiln opens.</p>]]></content:encoded>
          </item>
        </channel>
        </rss>
        """;

    /// <summary>Uploads the site export with the settings form, as the settings page's upload button does.</summary>
    private static async Task UploadSiteExportAsync(HttpClient browser)
    {
        // Sends the export as the siteExportFile field of UploadSiteExport; the Pages and Posts
        // steps in the first test import their page and post from it.
        await HostFactory.UploadAsync(browser, "UploadSiteExport", "siteExportFile", "site.xml", SiteExport);
    }

    /// <summary>The admin gives an imported item another SEO name after the import.</summary>
    private static Task RenameAsync(HostFactory host, string slug, string newSlug) => host.WithScopeAsync(async sp =>
    {
        // The slug is changed on the stored UrlRecord itself, so a later Redirects step has to
        // read the entity's current slug instead of the one seen at import.
        var urlRecords = sp.GetRequiredService<IUrlRecordService>();
        var record = await urlRecords.GetBySlugAsync(slug);
        record.Slug = newSlug;
        await urlRecords.UpdateUrlRecordAsync(record);
        // WithScopeAsync needs a result; the 0 is ignored.
        return 0;
    });

    [Fact]
    public async Task RedirectsStepTurnsMappingsAndImportedItemsIntoRules()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await host.ConfigureAsync(settings =>
        {
            // Makes the step add rules for old product URLs, checked below through
            // /mugs/p/stoneware-mug.
            settings.MaterializeProductRedirects = true;
            settings.UrlMappingsText = "/old-mugs -> /mugs-new 302\n/journal/*/* /news/*/*\n/press https://press.example/kit\nnot a mapping line\n/gallery/photo-* /news/*\n";
        });
        await UploadSiteExportAsync(browser);
        try
        {
            // Imports the entities whose old paths the Redirects step later turns into Product,
            // Category, Page and Post rules.
            var imported = await host.RunStepsAsync(MigrationStepType.Categories, MigrationStepType.Products, MigrationStepType.Pages, MigrationStepType.Posts);
            Assert.Equal("Completed", imported.GetProperty("status").GetString());

            // with category-prefixed product URLs the store's own /{category}/{product} page is no old path
            Task UrlStructureAsync(ProductUrlStructureType type) => host.WithScopeAsync(async sp =>
            {
                // Writes the nopCommerce catalog setting by key, switching product URLs between
                // /{category}/{product} and /{product}.
                await sp.GetRequiredService<ISettingService>().SetSettingAsync("catalogsettings.producturlstructuretypeid", (int)type);
                return 0;
            });
            await UrlStructureAsync(ProductUrlStructureType.CategoryProduct);
            Assert.False((await PostJsonAsync(browser, "Test", new() { ["testPath"] = "/mugs/stoneware-mug" })).GetProperty("found").GetBoolean());
            // Put back before the Redirects step, so product rule targets are built as
            // /stoneware-mug, as asserted below.
            await UrlStructureAsync(ProductUrlStructureType.Product);

            // Renamed after import and before the Redirects step: sources keep the old paths while
            // targets must use /mug-shop and /about.
            await RenameAsync(host, "mugs", "mug-shop");
            await RenameAsync(host, "about-us", "about");

            var run = await host.RunStepsAsync(MigrationStepType.Redirects);
            Assert.Equal("Completed", run.GetProperty("status").GetString());
        }
        finally
        {
            // Removes the uploaded export in finally, so it goes even when an assertion above
            // fails; kind 1 names the site export upload.
            await HostFactory.PostFormAsync(browser, "/Admin/SquarespaceMigrationSettings/DeleteUpload", [new("kind", "1")]);
        }

        // Keys the rules by source path; the database returns integers as long, hence the casts,
        // and NopEntityName is null on mapping rules.
        var rules = host.Query("select SourcePath, TargetUrl, KindId, StatusCode, NopEntityName from SquarespaceMigrationRedirect")
            .ToDictionary(row => (string)row[0], row => (Target: (string)row[1], Kind: (RedirectKind)(long)row[2], Status: (long)row[3], Entity: row[4] as string));
        // The explicit 302 from the mapping line is kept, and a mapping rule is bound to no
        // entity.
        Assert.Equal(("/mugs-new", RedirectKind.UrlMapping, 302L, null), rules["/old-mugs"]);
        // Each star of the source becomes a numbered placeholder in the target, {1} for the first,
        // {2} for the second.
        Assert.Equal(("/news/{1}/{2}", RedirectKind.Wildcard), (rules["/journal/*/*"].Target, rules["/journal/*/*"].Kind));
        Assert.Equal(("https://press.example/kit", RedirectKind.UrlMapping), (rules["/press"].Target, rules["/press"].Kind));
        // The old product path maps to the product's nopCommerce slug, under the plain /{product}
        // structure set back above.
        Assert.Equal(("/stoneware-mug", RedirectKind.Product, "Product"), (rules["/mugs/p/stoneware-mug"].Target, rules["/mugs/p/stoneware-mug"].Kind, rules["/mugs/p/stoneware-mug"].Entity));
        Assert.Equal(("/mug-shop", RedirectKind.Category, "Category"), (rules["/mugs"].Target, rules["/mugs"].Kind, rules["/mugs"].Entity));
        Assert.Equal(("/about", RedirectKind.Page, "Topic"), (rules["/about-us"].Target, rules["/about-us"].Kind, rules["/about-us"].Entity));
        Assert.Equal(("/spring-kiln-opening", RedirectKind.Post, "BlogPost"), (rules["/journal/spring-kiln-opening"].Target, rules["/journal/spring-kiln-opening"].Kind, rules["/journal/spring-kiln-opening"].Entity));
        Assert.DoesNotContain("/gifts", rules.Keys);
        // Line numbers count from 1, so the fourth line, its text quoted in the message, is the
        // one without a target.
        Assert.Single(host.Query("select Id from SquarespaceMigrationLog where Message like 'Mapping line 4 ignored%not a mapping line'"));

        // /journal/2024/first-glaze fills {1} with 2024 and {2} with first-glaze; the line set no
        // status, so the rule answers 301.
        var wildcard = await browser.GetAsync("/journal/2024/first-glaze");
        Assert.Equal(HttpStatusCode.MovedPermanently, wildcard.StatusCode);
        Assert.Equal("/news/2024/first-glaze", wildcard.Headers.Location!.OriginalString);
        // photo-7 matches photo-*, so 7 fills {1} and the target becomes /news/7.
        Assert.Equal("/news/7", (await browser.GetAsync("/gallery/photo-7")).Headers.Location!.OriginalString);
        // The mapping line's 302 is what the storefront sends.
        var mapped = await browser.GetAsync("/old-mugs");
        Assert.Equal(HttpStatusCode.Redirect, mapped.StatusCode);
        Assert.Equal("/mugs-new", mapped.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task StorefrontAnswersAnOldPathWithTheRuleAndLetsOthersPass()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        // Created with capitals and a trailing slash, yet matched below by /old-shop, so source
        // matching ignores both.
        Assert.Equal(HttpStatusCode.Redirect, (await CreateRuleAsync(browser, "/Old-Shop/", "/new-shop", 302)).StatusCode);

        // The query string is carried over by default, but format=jpg is left out of the Location
        // while color=red stays.
        var moved = await browser.GetAsync("/old-shop?color=red&format=jpg");
        Assert.Equal(HttpStatusCode.Redirect, moved.StatusCode);
        Assert.Equal("/new-shop?color=red", moved.Headers.Location!.OriginalString);

        // With RedirectPreserveQueryString off, the target gets no query at all.
        await host.ConfigureAsync(settings => settings.RedirectPreserveQueryString = false);
        Assert.Equal("/new-shop", (await browser.GetAsync("/old-shop?color=red")).Headers.Location!.OriginalString);

        // A path without a rule falls through to the store's own 404.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("/never-was-here")).StatusCode);
        await host.WithScopeAsync(async sp =>
        {
            // Rules the admin page would refuse, written behind it: nopCommerce's own paths still pass.
            foreach (var path in new[] { "/cart", "/orderdetails/5" })
                await sp.GetRequiredService<MigrationRedirectService>().InsertAsync(new MigrationRedirect
                    { StoreId = 1, SourcePath = path, TargetUrl = "/new-shop", IsActive = true, KindId = (int)RedirectKind.Manual });
            return 0;
        });
        // Both paths keep answering 404 even though active rules for them exist, so these store
        // routes are never redirected.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("/cart")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("/orderdetails/5")).StatusCode);

        // RedirectsEnabled off stops every storefront redirect, including the rule that matched
        // above.
        await host.ConfigureAsync(settings => settings.RedirectsEnabled = false);
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("/old-shop")).StatusCode);
    }

    [Fact]
    public async Task AdminListsCreatesEditsDeletesAndTestsRules()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        // The list page renders with its search form.
        Assert.Contains("id=\"search-form\"", await browser.GetStringAsync(Admin + "List"));

        await CreateRuleAsync(browser, "/old-page", "/new-page");
        await CreateRuleAsync(browser, "/old-about", "https://elsewhere.example/about");
        // An empty target fails validation: the form comes back with 200 and the message, and no
        // row is written.
        var refused = await CreateRuleAsync(browser, "/no-target", "");
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        Assert.Contains("Enter a target URL.", await refused.Content.ReadAsStringAsync());
        Assert.Empty(host.Query("select Id from SquarespaceMigrationRedirect where SourcePath = '/no-target'"));

        // Only /old-page contains "page" in its source or target, so the search finds one rule;
        // currentTarget shows its target.
        var list = await PostJsonAsync(browser, "RedirectList", new() { ["SearchText"] = "page", ["Length"] = "10" });
        Assert.Equal(1, list.GetProperty("recordsTotal").GetInt32());
        Assert.Equal("/new-page", list.GetProperty("data")[0].GetProperty("currentTarget").GetString());

        var id = RuleId(host, "/old-page");
        // The edit form carries NopEntityId, and the post below sends 0, leaving the rule bound to
        // no entity.
        Assert.Contains("name=\"NopEntityId\"", await browser.GetStringAsync(Admin + "Edit/" + id));
        await HostFactory.PostFormAsync(browser, Admin + "Edit", new Dictionary<string, string>
        {
            ["Id"] = id.ToString(), ["NopEntityId"] = "0", ["StoreId"] = "1", ["SourcePath"] = "/old-page", ["TargetUrl"] = "/newer-page",
            ["StatusCode"] = "302", ["IsActive"] = "true", ["save"] = ""
        });
        // The database returns the status as long, so the expected row holds 302L.
        Assert.Equal(new object[] { "/newer-page", 302L }, host.Query($"select TargetUrl, StatusCode from SquarespaceMigrationRedirect where Id = {id}").Single());

        // The Test action applies the same query handling as the storefront, so x=1 is carried
        // onto the target.
        var found = await PostJsonAsync(browser, "Test", new() { ["testPath"] = "/old-page?x=1" });
        Assert.True(found.GetProperty("found").GetBoolean());
        Assert.Equal("/newer-page?x=1", found.GetProperty("target").GetString());
        var none = await PostJsonAsync(browser, "Test", new() { ["testPath"] = "/nothing-here" });
        Assert.False(none.GetProperty("found").GetBoolean());
        Assert.Equal("No redirect matches /nothing-here.", none.GetProperty("message").GetString());

        // Delete takes the id in the route and needs no fields.
        await HostFactory.PostFormAsync(browser, Admin + "Delete/" + id, []);
        Assert.Empty(host.Query($"select Id from SquarespaceMigrationRedirect where Id = {id}"));
        var other = RuleId(host, "/old-about");
        // DeleteSelected takes the ids in one field; with the other id it removes the last rule
        // and the table is empty.
        var deleted = await PostJsonAsync(browser, "DeleteSelected", new() { ["selectedIds"] = other.ToString() });
        Assert.True(deleted.GetProperty("result").GetBoolean());
        Assert.Empty(host.Query("select Id from SquarespaceMigrationRedirect"));
    }

    [Fact]
    public async Task RefreshTargetsFollowsTheEntityAndClearCacheShowsRulesWrittenBehindIt()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        // Saves lamps as the category's slug with language id 0, the slug a refreshed rule should
        // point at.
        var categoryId = await host.WithScopeAsync(async sp =>
        {
            var category = new Category { Name = "Lamps", Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
            await sp.GetRequiredService<ICategoryService>().InsertCategoryAsync(category);
            await sp.GetRequiredService<IUrlRecordService>().SaveSlugAsync(category, "lamps", 0);
            return category.Id;
        });
        // The rule starts with the stale target /stale.
        await CreateRuleAsync(browser, "/old-lamps", "/stale");
        var id = RuleId(host, "/old-lamps");
        // Binds the rule to the category and gives it a RunId by SQL, the state an import run
        // leaves behind.
        host.Query($"update SquarespaceMigrationRedirect set NopEntityName = 'Category', NopEntityId = {categoryId}, RunId = 1 where Id = {id}");

        // RefreshTargets rewrites each entity-bound target from the entity's current slug and
        // redirects to a page that reports how many changed.
        var refreshed = await HostFactory.PostFormAsync(browser, Admin + "RefreshTargets", []);
        Assert.Contains("1 redirect targets have been refreshed.", await browser.GetStringAsync(refreshed.Headers.Location!.OriginalString));
        Assert.Equal("/lamps", host.Query($"select TargetUrl from SquarespaceMigrationRedirect where Id = {id}").Single()[0]);

        // A rule that follows its entity needs no target of its own: the validator reads the posted NopEntityId.
        await HostFactory.PostFormAsync(browser, Admin + "Edit", new Dictionary<string, string>
        {
            ["Id"] = id.ToString(), ["NopEntityId"] = categoryId.ToString(), ["FollowEntity"] = "true", ["StoreId"] = "1",
            ["SourcePath"] = "/old-lamps", ["TargetUrl"] = "", ["StatusCode"] = "301", ["IsActive"] = "true", ["save"] = ""
        });
        // Saving through the form keeps the entity binding but sets RunId back to 0.
        Assert.Equal(new object[] { (long)categoryId, 0L }, host.Query($"select NopEntityId, RunId from SquarespaceMigrationRedirect where Id = {id}").Single());

        // Before the update, /old-lamps-shade matches nothing: a source is not matched as a
        // prefix.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("/old-lamps-shade")).StatusCode);
        // Moves the rule by SQL with the hash the service computes from store id and path, so the
        // lookup by hash can find it.
        host.Query($"update SquarespaceMigrationRedirect set SourcePath = '/old-lamps-shade', SourcePathHash = '{MigrationRedirectService.GetPathHash(1, "/old-lamps-shade")}' where Id = {id}");
        // Still 404: the storefront keeps answering from rules it loaded earlier and does not see
        // the SQL change.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("/old-lamps-shade")).StatusCode);
        // ClearCache drops the loaded rules, so the next request reads the moved rule with the 301
        // and /lamps set by the edit.
        await HostFactory.PostFormAsync(browser, Admin + "ClearCache", []);
        var moved = await browser.GetAsync("/old-lamps-shade");
        Assert.Equal(HttpStatusCode.MovedPermanently, moved.StatusCode);
        Assert.Equal("/lamps", moved.Headers.Location!.OriginalString);
    }
}
