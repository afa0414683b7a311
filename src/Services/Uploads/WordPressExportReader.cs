/*
 * Streams a WordPress-style XML export and turns each item element into a JsonObject of post
 * fields, categories, tags, meta and comments. It also records the channel's title, link and base
 * URLs on the instance. Read moves an XmlReader forward, loads each item subtree into an XElement
 * and passes it to ToJson. ToJson pulls values through the Wp, Plain and Encoded lookups, which
 * tell children apart by namespace, while ToIsoDate and GetPath normalise dates and URLs. Count
 * reuses Read, so it also fills the channel properties and consumes the stream.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

public class WordPressExportReader
{
    /// <summary>
    /// True when the namespace starts with the WordPress export prefix but does not contain "rss",
    /// both compared case-insensitively; a null namespace is read as empty and gives false.
    /// </summary>
    protected static bool IsWp(XNamespace ns)
    {
        string namespaceName = ns?.NamespaceName ?? string.Empty;
        return namespaceName.StartsWith(
            "http://wordpress.org/export/",
            StringComparison.OrdinalIgnoreCase) &&
            !namespaceName.Contains("rss", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the text of the first child with this local name in a namespace IsWp accepts, or
    /// null when there is none; if several match, the first wins.
    /// </summary>
    protected static string? Wp(XElement element, string localName)
    {
        return element.Elements().FirstOrDefault(child =>
            child.Name.LocalName == localName &&
            IsWp(child.Name.Namespace))?.Value;
    }

    /// <summary>
    /// Counterpart of Wp: it matches a child in any namespace that IsWp rejects, including no
    /// namespace at all.
    /// </summary>
    protected static string? Plain(XElement element, string localName)
    {
        return element.Elements().FirstOrDefault(child =>
            child.Name.LocalName == localName &&
            !IsWp(child.Name.Namespace))?.Value;
    }

    /// <summary>
    /// Takes the first "encoded" child whose namespace name contains namespacePart as a
    /// case-insensitive substring, so one helper serves both content and excerpt; the text is
    /// returned untrimmed.
    /// </summary>
    protected static string? Encoded(XElement element, string namespacePart)
    {
        return element.Elements().FirstOrDefault(child =>
            child.Name.LocalName == "encoded" &&
            child.Name.NamespaceName.Contains(namespacePart, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    public static string? ToIsoDate(string? value)
    {
        // Blank input and all-zero dates, which no DateTime can hold, give null instead of failing
        // a parse.
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("0000-00-00", StringComparison.Ordinal))
        {
            return null;
        }

        const DateTimeStyles styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
        // The fixed export format is tried first, then a general invariant-culture parse. Both
        // treat text without an offset as UTC, so "2021-03-04 05:06:07" becomes
        // "2021-03-04T05:06:07Z". Text that neither parse accepts falls through to null.
        if (DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, styles, out var exact) ||
            DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, styles, out exact))
        {
            return DateTime.SpecifyKind(exact, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        return null;
    }

    public static string? GetPath(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // Root-relative paths skip Uri parsing and only drop the query and fragment, so
        // "/a/b?x=1#top" gives "/a/b".
        if (url.StartsWith('/'))
        {
            return url.Split(['?', '#'])[0];
        }

        // Absolute URLs give only their AbsolutePath, so a link to /blog/post/?p=1 on any host
        // gives "/blog/post/". Relative text without a leading slash gives null.
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var absoluteUri) ?  absoluteUri.AbsolutePath : null;
    }

    protected static JsonObject? ToJson(XElement item)
    {
        string? link = Plain(item, "link")?.Trim();

        // Most values are trimmed, but title, content and excerpt keep their raw text. status
        // prefers "status" over "post_status", and dateGmt falls back from the modified time to a
        // plain date and then to the post date. parentId is 0 when the element is missing or not
        // an integer.
        var result = new JsonObject
        {
            ["id"] = Wp(item, "post_id")?.Trim(),
            ["type"] = Wp(item, "post_type")?.Trim(),
            ["description"] = Plain(item, "description")?.Trim(),
            ["slug"] = Wp(item, "post_name")?.Trim(),
            ["link"] = link,
            ["path"] = GetPath(link),
            ["pubDate"] = Plain(item, "pubDate")?.Trim(),
            ["status"] = (Wp(item, "status") ?? Wp(item, "post_status"))?.Trim(),
            ["postDateGmt"] = ToIsoDate(Wp(item, "post_date_gmt")),
            ["dateGmt"] = ToIsoDate(Wp(item, "post_modified_gmt"))
                ?? ToIsoDate(Plain(item, "date")) ?? ToIsoDate(Wp(item, "post_date_gmt")),
            ["author"] = Plain(item, "creator")?.Trim(),
            ["title"] = Plain(item, "title"),
            ["content"] = Encoded(item, "content"),
            ["excerpt"] = Encoded(item, "excerpt"),
            ["parentId"] = int.TryParse(Wp(item, "post_parent"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0,
            ["commentStatus"] = Wp(item, "comment_status")?.Trim(),
            ["menuOrder"] = Wp(item, "menu_order")?.Trim()
        };

        var categories = new JsonArray();
        var tags = new JsonArray();
        // Only category elements without a namespace are taken. Those whose domain attribute is
        // post_tag go to tags; any other domain, or none, goes to categories.
        foreach (var child in item.Elements().Where(child =>
        child.Name.LocalName == "category" && child.Name.Namespace == XNamespace.None))
        {
            JsonObject category = new JsonObject()
            {
                ["name"] = child.Value.Trim(),
                ["slug"] = child.Attribute("nicename")?.Value.Trim()
            };

            if (string.Equals(child.Attribute("domain")?.Value, "post_tag", StringComparison.OrdinalIgnoreCase))
            {
                tags.Add(category);
            }
            else
            {
                categories.Add(category);
            }
        }

        result["categories"] = categories;
        result["tags"] = tags;

        var meta = new JsonObject();
        // Meta keys are trimmed and empty keys are skipped. A repeated key overwrites the earlier
        // entry, so the last one wins, and a missing meta_value is stored as null.
        foreach (XElement postMeta in item.Elements().Where(child => child.Name.LocalName == "postmeta" && IsWp(child.Name.Namespace)))
        {
            string? key = Wp(postMeta, "meta_key")?.Trim();
            if (!string.IsNullOrEmpty(key))
            {
                meta[key] = Wp(postMeta, "meta_value");
            }
        }

        result["meta"] = meta;

        var comments = new JsonArray();
        foreach (XElement comment in item.Elements().Where(child => child.Name.LocalName == "comment" && IsWp(child.Name.Namespace)))
        {
            // comment_date is only a fallback for the GMT date, and it also goes through
            // ToIsoDate, so it is read as UTC too.
            comments.Add(new JsonObject
            {
                ["id"] = Wp(comment, "comment_id")?.Trim(),
                ["author"] = Wp(comment, "comment_author")?.Trim(),
                ["email"] = Wp(comment, "comment_author_email")?.Trim(),
                ["url"] = Wp(comment, "comment_author_url")?.Trim(),
                ["dateGmt"] = ToIsoDate(Wp(comment, "comment_date_gmt")) ?? ToIsoDate(Wp(comment, "comment_date")),
                ["content"] = Wp(comment, "comment_content"),
                ["parent"] = Wp(comment, "comment_parent")?.Trim(),
                ["status"] = Wp(comment, "comment_approved")?.Trim(),
                ["type"] = Wp(comment, "comment_type")?.Trim()
            });
        }
        result["comments"] = comments;

        return result;
    }

    /// <summary>
    /// These channel values are filled as a side effect of enumerating Read and stay on the
    /// instance between calls.
    /// </summary>
    public string? ChannelTitle { get; protected set; }
    public string? ChannelLink { get; protected set; }
    public string? BaseSiteUrl { get; protected set; }
    public string? BaseBlogUrl { get; protected set; }
    public bool IsRss { get; protected set; }

    /// <summary>
    /// Enumerates Read to the end, so it consumes the stream and sets the channel properties.
    /// Comments are counted on every item, while items whose type is not post, page or attachment
    /// add to no type total.
    /// </summary>
    public virtual (int posts, int pages, int comments, int attachments) Count(Stream stream)
    {
        var posts = 0;
        var pages = 0;
        var comments = 0;
        var attachments = 0;

        foreach (var item in Read(stream))
        {
            var postType = item["type"]?.GetValue<string>();

            if (postType == "post")
            {
                posts++;
            }
            else if (postType == "page")
            {
                pages++;
            }
            else if (postType == "attachment")
            {
                attachments++;
            }

            comments += (item["comments"] as JsonArray)?.Count ?? 0;
        }

        return (posts, pages, comments, attachments);
    }

    /// <summary>
    /// Lazy iterator: no XML is read until the caller enumerates, and the reader is disposed when
    /// enumeration ends or is abandoned. The settings ignore DTDs, resolve nothing external, skip
    /// comments and processing instructions, and let invalid characters through instead of
    /// throwing.
    /// </summary>
    public virtual IEnumerable<JsonObject> Read(Stream stream)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CheckCharacters = false
        };

        // CloseInput keeps its default of false, so the caller still owns the stream and must
        // dispose it.
        using var reader = XmlReader.Create(stream, settings);
        int rootDepth = -1;
        bool readerAdvanced;

        // The reader starts before the first node, so the first pass sees a non-element and falls
        // through to reader.Read(). Each continue jumps straight to that loop condition.
        do
        {
            // readerAdvanced marks passes where ReadElementContentAsString has already moved past
            // the element; calling Read again would skip the node after it.
            readerAdvanced = false;

            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            // The first element is the root. Its depth anchors the channel-level check below, and
            // a root named rss sets IsRss.
            if (rootDepth < 0)
            {
                IsRss = reader.LocalName == "rss";
                rootDepth = reader.Depth;
                continue;
            }

            // Items match at any depth as long as they have no namespace. Loading the subtree
            // consumes each item whole, so its own title and link never reach the channel switch.
            if (reader.LocalName == "item" && string.IsNullOrEmpty(reader.NamespaceURI))
            {
                XElement item;

                using (var subtree = reader.ReadSubtree())
                {
                    // Disposing the subtree reader leaves the outer reader on the item's end tag,
                    // so the normal Read moves on without skipping anything.
                    item = XElement.Load(subtree);
                }

                // Items whose WordPress post_type is fna_wpsm_export are dropped without being
                // converted.
                if (item.Elements().FirstOrDefault(child =>
                child.Name.LocalName == "post_type" &&
                IsWp(child.Name.Namespace))?.Value.Trim() == "fna_wpsm_export")
                {
                    continue;
                }

                yield return ToJson(item)!;
                continue;
            }

            // Channel metadata is read only two levels below the root, that is, from the children
            // of the root's child element.
            if (reader.Depth != rootDepth + 2)
            {
                continue;
            }

            switch (reader.LocalName)
            {
                case "title":
                    // Title and link keep the first value seen, while the base URLs below are
                    // overwritten by each later match.
                    if (string.IsNullOrEmpty(reader.NamespaceURI) && ChannelTitle is null)
                    {
                        ChannelTitle = reader.ReadElementContentAsString().Trim();
                        readerAdvanced = true;
                    }
                    break;
                case "link":
                    if (string.IsNullOrEmpty(reader.NamespaceURI) && ChannelLink is null)
                    {
                        ChannelLink = reader.ReadElementContentAsString().Trim();
                        readerAdvanced = true;
                    }
                    break;
                case "base_site_url":
                    if (reader.NamespaceURI.StartsWith("http://wordpress.org/export/", StringComparison.OrdinalIgnoreCase))
                    {
                        BaseSiteUrl = reader.ReadElementContentAsString().Trim();
                        readerAdvanced = true;
                    }
                    break;
                case "base_blog_url":
                    if (reader.NamespaceURI.StartsWith("http://wordpress.org/export/", StringComparison.OrdinalIgnoreCase))
                    {
                        BaseBlogUrl = reader.ReadElementContentAsString().Trim();
                        readerAdvanced = true;
                    }
                    break;
            }
        }
        while (readerAdvanced || reader.Read());
    }  
}
