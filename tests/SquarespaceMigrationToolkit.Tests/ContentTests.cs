/*
 * Runs the migration's Pages and Posts steps against an uploaded site export and checks what ends
 * up in the database. Each test builds a fresh HostFactory, uploads the export built by Wxr
 * through the settings form, sets options with ConfigureAsync, runs steps with RunStepsAsync, and
 * then reads both the returned status JSON and raw SQL rows. The upload has to come before a run,
 * because the steps read the uploaded file. Uploading a changed export between runs exercises the
 * updated and skipped counters. Step and Counts pull one step's counters out of the status, and
 * Topic reads one topic row by its system name.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 9: pages, blog posts, comments and content images from the uploaded site export.</summary>
public class ContentTests
{
    /// <summary>A site export: three pages (one the shipping policy, one a draft) and two posts (one a draft) with comments;
    /// the drafts carry their status in wp:status, as an export does.</summary>
    private static string Wxr(string about = "We throw pots.") => $$"""
        <?xml version="1.0" encoding="UTF-8"?>
        <rss version="2.0" xmlns:content="http://purl.org/rss/1.0/modules/content/" xmlns:excerpt="http://wordpress.org/export/1.2/excerpt/" xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:wp="http://wordpress.org/export/1.2/">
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
            <content:encoded><![CDATA[<style type="text/css">.sqs-block-html { color: red; }</style><h2>Our studio</h2><div class="sqs-block html-block sqs-block-________"><p>Open<br>daily</p></div><p onclick="steal()">{{about}}</p><script>track()</script><img src="{{ApiStandIn.Url}}images/mug.png" alt="Mug"><picture><source srcset="{{ApiStandIn.Url}}images/mug.png?format=original"></picture><img src="https://cdn.elsewhere.example/badge.png">]]></content:encoded>
          </item>
          <item>
            <title>Shipping</title>
            <link>https://www.harborpottery.example/shipping</link>
            <wp:post_id>11</wp:post_id>
            <wp:post_type>page</wp:post_type>
            <wp:post_name>shipping</wp:post_name>
            <wp:post_status>publish</wp:post_status>
            <content:encoded><![CDATA[<p>We ship in five days.</p>]]></content:encoded>
          </item>
          <item>
            <title>Secret sale</title>
            <wp:post_id>12</wp:post_id>
            <wp:post_type>page</wp:post_type>
            <wp:post_name>secret-sale</wp:post_name>
            <wp:status>draft</wp:status>
            <content:encoded><![CDATA[<p>Soon.</p>]]></content:encoded>
          </item>
          <item>
            <title>Spring kiln opening</title>
            <link>https://www.harborpottery.example/journal/spring-kiln-opening</link>
            <wp:post_id>20</wp:post_id>
            <wp:post_type>post</wp:post_type>
            <wp:post_name>spring-kiln-opening</wp:post_name>
            <wp:post_status>publish</wp:post_status>
            <wp:post_date_gmt>2024-03-05 10:00:00</wp:post_date_gmt>
            <category domain="category" nicename="news"><![CDATA[News]]></category>
            <category domain="post_tag" nicename="kiln"><![CDATA[Kiln]]></category>
            <content:encoded><![CDATA[<p>The kiln opens.</p><img src="{{ApiStandIn.Url}}images/mug.png">]]></content:encoded>
            <wp:comment>
              <wp:comment_id>501</wp:comment_id>
              <wp:comment_author><![CDATA[Bea Potter]]></wp:comment_author>
              <wp:comment_author_email>bea@example.com</wp:comment_author_email>
              <wp:comment_date_gmt>2024-03-06 08:00:00</wp:comment_date_gmt>
              <wp:comment_content><![CDATA[Lovely glaze!]]></wp:comment_content>
              <wp:comment_approved>1</wp:comment_approved>
            </wp:comment>
            <wp:comment>
              <wp:comment_id>502</wp:comment_id>
              <wp:comment_author><![CDATA[Cal Waiting]]></wp:comment_author>
              <wp:comment_author_email>cal@example.com</wp:comment_author_email>
              <wp:comment_date_gmt>2024-03-06 09:00:00</wp:comment_date_gmt>
              <wp:comment_content><![CDATA[When is the next sale?]]></wp:comment_content>
              <wp:comment_approved>0</wp:comment_approved>
            </wp:comment>
            <wp:comment>
              <wp:comment_id>503</wp:comment_id>
              <wp:comment_author><![CDATA[Spammer]]></wp:comment_author>
              <wp:comment_author_email>spam@example.com</wp:comment_author_email>
              <wp:comment_content><![CDATA[Buy pills]]></wp:comment_content>
              <wp:comment_approved>spam</wp:comment_approved>
            </wp:comment>
          </item>
          <item>
            <title>Draft post</title>
            <link>https://www.harborpottery.example/journal/draft-post</link>
            <wp:post_id>21</wp:post_id>
            <wp:post_type>post</wp:post_type>
            <wp:post_name>draft-post</wp:post_name>
            <wp:status>draft</wp:status>
            <content:encoded><![CDATA[<p>Not yet.</p>]]></content:encoded>
          </item>
        </channel>
        </rss>
        """;

    /// <summary>Uploads the site export with the settings form, as the settings page's upload button does.</summary>
    private static async Task UploadAsync(HttpClient browser, string xml)
    {
        // The confirmation text is asserted so that a failed upload stops the test here, instead
        // of showing up later as missing topics.
        Assert.Contains("The file has been uploaded.", await HostFactory.UploadAsync(browser, "UploadSiteExport", "siteExportFile", "site.xml", xml));
    }

    /// <summary>
    /// Single throws when the status lists the named step zero times or more than once, so a
    /// missing step fails the test rather than returning another step's counters.
    /// </summary>
    private static JsonElement Step(JsonElement status, string name) =>
        status.GetProperty("steps").EnumerateArray().Single(step => step.GetProperty("name").GetString() == name);

    /// <summary>
    /// The tuple order is succeeded, updated, skipped, failed; expected values such as (2, 1, 0, 0)
    /// follow that order.
    /// </summary>
    private static (int Succeeded, int Updated, int Skipped, int Failed) Counts(JsonElement status, string name)
    {
        var step = Step(status, name);
        return (step.GetProperty("succeeded").GetInt32(), step.GetProperty("updated").GetInt32(), step.GetProperty("skipped").GetInt32(), step.GetProperty("failed").GetInt32());
    }

    /// <summary>
    /// The system name is spliced into the SQL text. Single demands exactly one matching topic.
    /// Columns come back as Id, Title, Body, Published, so index 2 is the body and index 3 is the
    /// published flag, read as a long.
    /// </summary>
    private static object[] Topic(HostFactory host, string systemName) =>
        host.Query($"select Id, Title, Body, Published from Topic where SystemName = '{systemName}'").Single();

    [Fact]
    public async Task PagesBecomeTopicsAndThePolicyPageFillsTheStockTopic()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await UploadAsync(browser, Wxr());
        // Sanitizing is off so the script survives, and block unwrapping is on so the html-block
        // wrapper is removed. Keep leaves image URLs untouched, and the shipping slug routes that
        // page into the stock ShippingInfo topic.
        await host.ConfigureAsync(s => { s.SanitizeHtml = false; s.UnwrapSquarespaceBlocks = true; s.ContentImagesMode = ContentImagesMode.Keep; s.ShippingPageSlug = "shipping"; });
        // The stock topic's Id is read before the run so a later assert can prove the topic was
        // filled in place rather than replaced.
        var shippingId = Topic(host, "ShippingInfo")[0];

        var status = await host.RunStepsAsync(MigrationStepType.Pages);
        Assert.Equal("Completed", status.GetProperty("status").GetString());
        // Expected (2, 1, 0, 0): about-us and secret-sale are created, and the shipping page
        // updates the existing stock topic.
        Assert.Equal((2, 1, 0, 0), Counts(status, "Pages"));

        var about = Topic(host, "SquarespaceMigrationToolkit:about-us");
        Assert.Equal("About us", about[1]);
        var body = (string)about[2];
        Assert.DoesNotContain("sqs-block-html", body);
        // The wrapper div is gone but its inner paragraph remains, directly after the heading.
        Assert.Contains("<h2>Our studio</h2><p>Open<br>daily</p><p", body);
        // A source element that had only srcset comes out with a src equal to its srcset.
        Assert.Contains($"<source src=\"{ApiStandIn.Url}images/mug.png?format=original\" srcset=\"{ApiStandIn.Url}images/mug.png?format=original\">", body);
        Assert.Contains("<script>track()</script>", body);
        Assert.Contains($"<img src=\"{ApiStandIn.Url}images/mug.png\"", body);
        Assert.Equal(1L, about[3]);
        // The draft status sits in wp:status rather than wp:post_status, yet the topic is still
        // unpublished (0).
        Assert.Equal(0L, Topic(host, "SquarespaceMigrationToolkit:secret-sale")[3]);
        // The stock topic keeps its own title and Id, takes the page's body, and is published.
        Assert.Equal(new[] { shippingId, "Shipping & returns", "<p>We ship in five days.</p>", 1L }, Topic(host, "ShippingInfo"));
        // Only four active topic slugs exist, and none of them is "shipping", so the shipping page
        // gets no URL record of its own.
        Assert.Equal(new[] { "about-us", "privacy-notice", "secret-sale", "shipping-returns" },
            host.Query("select Slug from UrlRecord where EntityName = 'Topic' and IsActive = 1 order by Slug").Select(r => (string)r[0]));
        // CreatedByPlugin 0 marks the stock topic as mapped but not created by the plugin.
        Assert.Equal(0L, host.Query($"select CreatedByPlugin from SquarespaceMigrationMap where NopEntityName = 'Topic' and NopEntityId = {shippingId}").Single()[0]);

        await UploadAsync(browser, Wxr(about: "We throw pots daily."));
        var again = await host.RunStepsAsync(MigrationStepType.Pages);
        // Expected (0, 1, 2, 0): only about-us has new text, so it is updated and the two
        // unchanged pages are skipped.
        Assert.Equal((0, 1, 2, 0), Counts(again, "Pages"));
        Assert.Contains("We throw pots daily.", (string)Topic(host, "SquarespaceMigrationToolkit:about-us")[2]);
        // The topic count stays at four, so the rerun created no duplicates.
        Assert.Equal(4L, host.Query("select count(*) from Topic").Single()[0]);

        // a page titled as another one stays its own topic
        await UploadAsync(browser, Wxr(about: "We throw pots daily.").Replace("<title>Secret sale</title>", "<title>About us</title>"));
        // Giving the draft page the same title as another page checks that pages are matched by
        // slug, not by title.
        await host.RunStepsAsync(MigrationStepType.Pages);
        // The slice [1..3] takes Title and Body. The draft keeps its own body while carrying the
        // other page's title.
        Assert.Equal(new object[] { "About us", "<p>Soon.</p>" }, Topic(host, "SquarespaceMigrationToolkit:secret-sale")[1..3]);
        Assert.Contains("We throw pots daily.", (string)Topic(host, "SquarespaceMigrationToolkit:about-us")[2]);
    }

    [Fact]
    public async Task PostsBecomeBlogPostsInTheBlogLanguageWithTheirApprovedComments()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await UploadAsync(browser, Wxr());
        // A second language is inserted directly so that BlogLanguageId can point at a language
        // other than the default.
        host.Query("insert into Language (Name, LanguageCulture, UniqueSeoCode, Published, DisplayOrder) values ('Deutsch', 'de-DE', 'de', 1, 2)");
        var german = Convert.ToInt32(host.Query("select Id from Language where UniqueSeoCode = 'de'").Single()[0]);
        // With PostCategoriesAsTags on, both the category and the post_tag entry become blog tags,
        // and ImportComments brings in the comments.
        await host.ConfigureAsync(s => { s.BlogLanguageId = german; s.PostCategoriesAsTags = true; s.ImportComments = true; s.ContentImagesMode = ContentImagesMode.Keep; });

        var status = await host.RunStepsAsync(MigrationStepType.Posts);
        // Both posts are created, the draft included.
        Assert.Equal((2, 0, 0, 0), Counts(status, "Posts"));

        var posts = host.Query("select Id, Title, Body, LanguageId, Tags, CreatedOnUtc, StartDateUtc, EndDateUtc from BlogPost order by Id");
        Assert.Equal(2, posts.Count);
        var (spring, draft) = (posts[0], posts[1]);
        Assert.Equal("Spring kiln opening", spring[1]);
        // StartsWith is used because the image tag follows the paragraph in the body.
        Assert.StartsWith("<p>The kiln opens.</p>", (string)spring[2]);
        Assert.Equal((long)german, spring[3]);
        // The export lists News before Kiln, but the tags are stored as "Kiln, News".
        Assert.Equal("Kiln, News", spring[4]);
        Assert.Equal(new DateTime(2024, 3, 5, 10, 0, 0), DateTime.Parse((string)spring[5]));
        // The start date equals the creation date taken from post_date_gmt, and a published post
        // has no end date.
        Assert.Equal(spring[5], spring[6]);
        Assert.Equal(DBNull.Value, spring[7]);
        Assert.Equal(DBNull.Value, draft[6]);
        // The draft gets no start date and a fixed end date instead.
        Assert.Equal(new DateTime(2000, 1, 1), DateTime.Parse((string)draft[7]));
        Assert.Equal(new[] { "draft-post", "spring-kiln-opening" },
            host.Query("select Slug from UrlRecord where EntityName = 'BlogPost' and IsActive = 1 order by Slug").Select(r => (string)r[0]));

        var comments = host.Query("select c.CommentText, c.IsApproved, c.BlogPostId, u.FirstName from BlogComment c join Customer u on u.Id = c.CustomerId order by c.Id");
        // Only the comments approved as 1 and 0 arrive, keeping that flag; the spam-marked one is
        // dropped. Each comment's customer first name is the first word of the comment author.
        Assert.Equal(new[] { new[] { "Lovely glaze!", 1L, spring[0], "Bea" }, new[] { "When is the next sale?", 0L, spring[0], "Cal" } }, comments);
    }

    [Fact]
    public async Task ContentImagesAreDownloadedIntoPicturesOnlyInDownloadMode()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await UploadAsync(browser, Wxr());
        // Because SiteUrl equals ApiStandIn.Url, images under it count as the site's own, while
        // the other host's badge does not. Sanitizing is on for this run.
        await host.ConfigureAsync(s => { s.SiteUrl = ApiStandIn.Url; s.ContentImagesMode = ContentImagesMode.Keep; s.SanitizeHtml = true; });
        var mug = $"<img src=\"{ApiStandIn.Url}images/mug.png\"";

        await host.RunStepsAsync(MigrationStepType.Pages, MigrationStepType.Posts);
        Assert.Contains(mug, (string)Topic(host, "SquarespaceMigrationToolkit:about-us")[2]);
        // Keep mode creates no Picture rows.
        Assert.Empty(host.Query("select Id from Picture"));

        // UpdateOnlyChanged is off so the identical export is processed again and its bodies are
        // rewritten in Download mode.
        await host.ConfigureAsync(s => { s.SiteUrl = ApiStandIn.Url; s.ContentImagesMode = ContentImagesMode.Download; s.UpdateOnlyChanged = false; });
        var status = await host.RunStepsAsync(MigrationStepType.Pages, MigrationStepType.Posts);
        // Failures are summed over both steps, so an error in either step fails the test.
        Assert.Equal(0, Counts(status, "Pages").Failed + Counts(status, "Posts").Failed);

        // Single: the mug URL appears in the page img, the page source (with a query string) and
        // the post, yet exactly one picture is stored.
        var picture = host.Query("select Id, MimeType, SeoFilename from Picture").Single();
        Assert.Equal(new object[] { "image/png", "mug" }, picture[1..]);
        // The stored URL pads the picture id to seven digits and adds the SEO name and size; for
        // example, id 1 gives 0000001_mug_2048.png.
        var url = $"http://localhost/images/thumbs/{Convert.ToInt32(picture[0]):0000000}_mug_2048.png";
        var stored = $"<img src=\"{url}\"";
        var about = (string)Topic(host, "SquarespaceMigrationToolkit:about-us")[2];
        Assert.Contains(stored + " alt=\"Mug\"", about);
        // The source element's src and srcset both point at the same stored picture, so the
        // query-string variant maps to it too.
        Assert.Contains($"<source src=\"{url}\" srcset=\"{url}\">", about);
        // An image on another host is left as it was.
        Assert.Contains("<img src=\"https://cdn.elsewhere.example/badge.png\">", about);
        // Sanitizing removed both the inline event handler and the script element.
        Assert.DoesNotContain("onclick", about);
        Assert.DoesNotContain("<script", about);
        Assert.Contains(stored, (string)host.Query("select Body from BlogPost where Title = 'Spring kiln opening'").Single()[0]);
        // The downloaded picture is recorded in the migration map exactly once.
        Assert.Single(host.Query($"select Id from SquarespaceMigrationMap where NopEntityName = 'Picture' and NopEntityId = {picture[0]}"));
    }
}
