using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 3: the connection check, the API client's paging and errors, and the image download, against the API stand-in.</summary>
public class ApiTests
{
    /// <summary>
    /// Relative path of the settings page, used both to fetch the form and to post the connection
    /// check.
    /// </summary>
    private const string Page = "/Admin/SquarespaceMigrationSettings/Configure";

    /// <summary>The host, with a record of every request the plug-in's HTTP clients send.</summary>
    private class RecordingHost : HostFactory
    {
        /// <summary>
        /// Thread-safe queue in send order; the cursor assertion below compares requests in the
        /// order they were enqueued.
        /// </summary>
        public ConcurrentQueue<HttpRequestMessage> Sent { get; } = new();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // ConfigureHttpClientDefaults adds the recorder to every client the IHttpClientFactory
            // builds, after the base host's own setup; requests from clients made any other way
            // are not recorded.
            builder.ConfigureServices(services => services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new Recorder(Sent))));
        }

        private class Recorder(ConcurrentQueue<HttpRequestMessage> sent) : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                sent.Enqueue(request);
                return base.SendAsync(request, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Takes the inner text of the first element with this id up to the next closing tag, decodes
    /// HTML entities and trims. For &lt;span id="connection-currency"&gt;USD&lt;/span&gt; it gives
    /// USD. A missing id gives an empty string, because a failed match's group value is empty.
    /// </summary>
    private static string Text(string page, string id) =>
        WebUtility.HtmlDecode(Regex.Match(page, $"id=\"{id}\"[^>]*>(.*?)</", RegexOptions.Singleline).Groups[1].Value).Trim();

    /// <summary>
    /// Cuts out the table with this id, then keeps only rows that start with &lt;tr&gt;&lt;td&gt;,
    /// so header rows of th cells are left out; each row becomes its decoded, trimmed cell texts. A
    /// missing table yields an empty list, which the refused-key case relies on for
    /// Assert.Empty(counts).
    /// </summary>
    private static List<string[]> Rows(string page, string tableId) =>
        Regex.Matches(Regex.Match(page, $"<table id=\"{tableId}\".*?</table>", RegexOptions.Singleline).Value, "<tr><td>(.*?)</tr>", RegexOptions.Singleline)
            .Select(row => Regex.Matches(row.Value, "<td>(.*?)</td>", RegexOptions.Singleline).Select(cell => WebUtility.HtmlDecode(cell.Groups[1].Value).Trim()).ToArray())
            .ToList();

    [Theory]
    [InlineData(ApiStandIn.Key, "https://www.harborpottery.example", null)]
    [InlineData("wrong-key", "https://www.harborpottery.example", "Invalid API key or OAuth token.")]
    [InlineData("", "https://www.harborpottery.example", "The plugin is not configured. Enter the API key.")]
    [InlineData(ApiStandIn.Key, "", "Enter the Squarespace site URL.")]
    public async Task CheckConnectionShowsTheSiteOrWhyNot(string key, string siteUrl, string error)
    {
        using var host = new RecordingHost();
        var browser = host.Browser();
        var fields = HostFactory.FormFields(await browser.GetStringAsync(Page), "settings-form");
        // The form's own values for these three fields are removed first so each is posted once;
        // the added check-connection field makes the post act as that button.
        fields.RemoveAll(field => field.Key is "ApiKey" or "SiteUrl" or "RequestsPerMinute");
        fields.AddRange([new("ApiKey", key), new("SiteUrl", siteUrl), new("RequestsPerMinute", "300"), new("check-connection", "")]);

        var response = await HostFactory.PostFormAsync(browser, Page, fields);
        var page = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var apis = Rows(page, "connection-apis");
        // Keyed by the first cell; ToDictionary throws if two rows share a name.
        var counts = Rows(page, "connection-counts").ToDictionary(row => row[0], row => row[1]);
        if (error == null)
        {
            Assert.Contains("Connected to Harbor Pottery (https://www.harborpottery.example).", page);
            Assert.Equal(("Harbor Pottery", "https://www.harborpottery.example", "USD", "en-US"),
                (Text(page, "connection-site-title"), Text(page, "connection-site-url"), Text(page, "connection-currency"), Text(page, "connection-language")));
            Assert.Equal(6, apis.Count);
            Assert.All(apis, api => Assert.Equal("granted", api[1]));
            Assert.Equal(("2", "4", "5", "3", "2", "4"),
                (counts["Categories"], counts["Products"], counts["Inventory"], counts["Customers"], counts["Discounts"], counts["Orders"]));
            // Every request the check sent carried the configured key as a bearer token.
            Assert.All(host.Sent, request => Assert.Equal("Bearer " + ApiStandIn.Key, request.Headers.Authorization?.ToString()));
        }
        else if (key == "wrong-key")
        {
            // With a refused key all six APIs are still listed, each with the refusal message in
            // its third cell, and the counts table has no data rows.
            Assert.Equal(6, apis.Count);
            Assert.All(apis, api => Assert.Contains(error, api[2]));
            Assert.Empty(counts);
        }
        else
        {
            Assert.Contains(error, page);
            // Nothing was sent: validation stopped the check before any HTTP call.
            Assert.Empty(host.Sent);
        }
    }

    [Fact]
    public async Task PagedReaderReadsEveryPageWithKeyAndCursorAndThrowsTheApiRefusal()
    {
        using var host = new RecordingHost();
        await host.WithScopeAsync(async services =>
        {
            var reader = services.GetRequiredService<SquarespacePagedReader>();
            var settings = await services.GetRequiredService<MigrationSettingsService>().LoadAsync();
            settings.ApiKey = ApiStandIn.Key;
            settings.RequestsPerMinute = SquarespaceMigrationDefaults.HardRateLimitPerMinute;

            var pages = new List<SquarespacePage>();
            await foreach (var page in reader.ReadPagesAsync(settings, SquarespaceEndpoints.Inventory, null, SquarespaceEndpoints.InventoryList, null, CancellationToken.None))
                pages.Add(page);

            Assert.Equal(["MUG-BLUE", "MUG-RED", "MUG-GRAY", "WORKSHOP-2H", "GIFT-50"], pages.SelectMany(page => page.Items).Select(item => item.GetProperty("sku").GetString()));
            var sent = host.Sent.ToList();
            Assert.Equal(3, sent.Count);
            Assert.All(sent, request => Assert.Equal("Bearer " + ApiStandIn.Key, request.Headers.Authorization?.ToString()));
            Assert.Equal(["", "?cursor=" + pages[0].Cursor, "?cursor=" + pages[1].Cursor], sent.Select(request => request.RequestUri!.Query));

            var notFound = await Assert.ThrowsAsync<SquarespaceApiException>(() => reader.ReadAllAsync(settings, "1.0/commerce/nothing", null, "items", CancellationToken.None));
            Assert.True(notFound.IsNotFound);
            Assert.Contains("No resource at /1.0/commerce/nothing.", notFound.Message);

            settings.ApiKey = "wrong-key";
            // The same call with a wrong key gets 401, which the exception reports as an
            // authentication error.
            var refused = await Assert.ThrowsAsync<SquarespaceApiException>(() => reader.ReadAllAsync(settings, SquarespaceEndpoints.Orders, null, SquarespaceEndpoints.OrdersList, CancellationToken.None));
            Assert.True(refused.IsAuthenticationError);
            Assert.Contains("Invalid API key or OAuth token.", refused.Message);
            // The scope callback must return a value; this one is ignored.
            return 0;
        });
    }

    [Fact]
    public async Task DownloaderFetchesAnImageAndRefusesWhatIsNotOne()
    {
        using var host = new HostFactory();
        File.WriteAllText(Path.Combine(ApiStandIn.DataFolder, "images", "notes.txt"), "not an image");
        await host.WithScopeAsync(async services =>
        {
            var downloader = services.GetRequiredService<SquarespaceFileDownloader>();

            var image = await downloader.DownloadImageAsync(ApiStandIn.Url + "images/mug-blue.png", null, 0, CancellationToken.None);
            Assert.Null(image.Error);
            Assert.Equal("image/png", image.MimeType);
            Assert.Equal(File.ReadAllBytes(Path.Combine(ApiStandIn.DataFolder, "images", "mug-blue.png")), image.Bytes);

            var text = await downloader.DownloadImageAsync(ApiStandIn.Url + "images/notes.txt", null, 0, CancellationToken.None);
            Assert.Null(text.Bytes);
            // Non-image content is refused by its Content-Type: no bytes are kept, and the error
            // quotes the type.
            Assert.Equal("Not an image (Content-Type: text/plain)", text.Error);
            return 0;
        });
    }
}
