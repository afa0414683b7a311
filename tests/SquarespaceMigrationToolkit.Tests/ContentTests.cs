using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Xunit;
using Xunit.Abstractions;

namespace SquarespaceMigrationToolkit.Tests;

public class ContentTests(ITestOutputHelper output)
{
    private static string Wxr(string site) => $$"""
        <?xml version="1.0" encoding="UTF-8"?>
        <rss version="2.0" xmlns:content="http://purl.org/rss/1.0/modules/content/" xmlns:excerpt="http://wordpress.org/export/1.2/excerpt/" xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:wp="http://wordpress.org/export/1.2/">
        <channel>
          <title>Harbor Pottery</title>
          <link>https://www.harborpottery.example</link>
          <wp:base_site_url>https://www.harborpottery.example</wp:base_site_url>
          <item>
            <title>About us</title>
            <link>https://www.harborpottery.example/about-us</link>
            <wp:post_id>10</wp:post_id>
            <wp:post_type>page</wp:post_type>
            <wp:post_name>about-us</wp:post_name>
            <wp:status>publish</wp:status>
            <wp:post_status>publish</wp:post_status>
            <content:encoded><![CDATA[<style type="text/css">.sqs-block-html { color: red; }</style><div class="sqs-block html-block sqs-block-html"><h2>Our studio</h2><p onclick="steal()">We throw pots.</p><script>alert(1)</script><img src="{{site}}images/mug.png" alt="Mug"></div>]]></content:encoded>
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
            <link>https://www.harborpottery.example/secret-sale</link>
            <wp:post_id>12</wp:post_id>
            <wp:post_type>page</wp:post_type>
            <wp:post_name>secret-sale</wp:post_name>
            <wp:post_status>draft</wp:post_status>
            <content:encoded><![CDATA[<p>Soon.</p>]]></content:encoded>
          </item>
          <item>
            <title>Spring kiln opening</title>
            <link>https://www.harborpottery.example/journal/spring-kiln-opening</link>
            <pubDate>Tue, 05 Mar 2024 10:00:00 +0000</pubDate>
            <dc:creator>Ana</dc:creator>
            <wp:post_id>20</wp:post_id>
            <wp:post_type>post</wp:post_type>
            <wp:post_name>spring-kiln-opening</wp:post_name>
            <wp:post_status>publish</wp:post_status>
            <wp:post_date_gmt>2024-03-05 10:00:00</wp:post_date_gmt>
            <category domain="category" nicename="news"><![CDATA[News]]></category>
            <category domain="post_tag" nicename="kiln"><![CDATA[Kiln]]></category>
            <content:encoded><![CDATA[<p>The kiln opens.</p><img src="{{site}}images/mug.png">]]></content:encoded>
            <excerpt:encoded><![CDATA[]]></excerpt:encoded>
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
              <wp:comment_author><![CDATA[Spammer]]></wp:comment_author>
              <wp:comment_author_email>spam@example.com</wp:comment_author_email>
              <wp:comment_date_gmt>2024-03-06 09:00:00</wp:comment_date_gmt>
              <wp:comment_content><![CDATA[Buy pills]]></wp:comment_content>
              <wp:comment_approved>0</wp:comment_approved>
            </wp:comment>
          </item>
          <item>
            <title>Draft post</title>
            <link>https://www.harborpottery.example/journal/draft-post</link>
            <wp:post_id>21</wp:post_id>
            <wp:post_type>post</wp:post_type>
            <wp:post_name>draft-post</wp:post_name>
            <wp:post_status>draft</wp:post_status>
            <content:encoded><![CDATA[<p>Not yet.</p>]]></content:encoded>
          </item>
        </channel>
        </rss>
        """;

    private void Dump(HostFactory host, string sql)
    {
        File.AppendAllText("/tmp/content-explore.txt", "== " + sql + "\n");
        foreach (var row in host.Query(sql))
            File.AppendAllText("/tmp/content-explore.txt", string.Join(" | ", row.Select(v => v?.ToString())) + "\n");
    }

    /// <summary>Uploads the site export from the settings page as the admin's browser does.</summary>
    private static async Task UploadAsync(HttpClient browser, string xml)
    {
        var page = await browser.GetStringAsync("/Admin/SquarespaceMigrationSettings/Configure");
        using var form = new MultipartFormDataContent();
        foreach (var field in HostFactory.FormFields(page, "settings-form"))
            form.Add(new StringContent(field.Value), field.Key);
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(xml));
        file.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
        form.Add(file, "siteExportFile", "site.xml");
        var response = await browser.PostAsync("/Admin/SquarespaceMigrationSettings/UploadSiteExport", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("The file has been uploaded.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Explore()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await UploadAsync(browser, Wxr(ApiStandIn.Url));
        await host.ConfigureAsync(s => { s.SiteUrl = ApiStandIn.Url; s.ShippingPageSlug = "shipping"; });
        var status = await host.RunStepsAsync(MigrationStepType.Pages, MigrationStepType.Posts);
        File.AppendAllText("/tmp/content-explore.txt", status.ToString() + "\n");
        Dump(host, "select * from SquarespaceMigrationLog");
        Dump(host, "select * from Topic");
        Dump(host, "select * from BlogPost");
        Dump(host, "select * from BlogComment");
        Dump(host, "select EntityId, EntityName, Slug, IsActive, LanguageId from UrlRecord");
        Dump(host, "select Id, MimeType, SeoFilename from Picture");
        Dump(host, "select * from SquarespaceMigrationMap");
        Dump(host, "select Id, Email, FirstName, LastName, AdminComment from Customer");
        var again = await host.RunStepsAsync(MigrationStepType.Pages, MigrationStepType.Posts);
        File.AppendAllText("/tmp/content-explore.txt", again.ToString() + "\n");
        Dump(host, "select Id, SystemName, Title, Published from Topic");
        Dump(host, "select Id, Title from BlogPost");
        Dump(host, "select Id, BlogPostId from BlogComment");
    }
}
