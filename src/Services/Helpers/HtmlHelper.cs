using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;

/// <summary>
/// HTML helpers for migrated Squarespace content
/// </summary>
public static class HtmlHelper
{
/// <summary>
/// Sanitizes HTML
/// </summary>
/// <param name="html">HTML</param>
/// <param name="sanitize">True to sanitize HTML</param>
/// <returns>A result of sanitization</returns>
public static string Sanitize(string html, bool sanitize)
{
if (string.IsNullOrEmpty(html))
return html ?? string.Empty;

if (!sanitize)
return html;

return HtmlSanitizer
.Sanitize(html)
.Trim();
}

#region Squarespace content-block unwrapping

//element opening and closing tags
static readonly Regex _tagTokenRegex = new(@"<(?<close>/?)\s*(?<name>[a-z][a-z0-9]*)(?<attrs>\b[^>]*?)?(?<self>/)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

//a match holding element tags is removed
static readonly Regex _unwrapStylesRegex = new(@"\s*<style type=""text/css"">(?:(?!\./).)*\.sqs-block-html\s*\{(?:(?!}).)*\}(?:(?!</style>).)*</style>\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

static readonly string[] _blockVocabulary =
{
"sqs-block",
"html-block",
"spacer-block",
"company-phone",
"company-address",
"company-email",
"company-hours",
"block-separator",
"engine-component_form",
"horizontalrule",
};

/// <summary>
/// Unwraps Squarespace content blocks: the tags of an element whose classes are
/// all Squarespace block classes are dropped, its content is kept. A source
/// element without a src gets one from its image url.
/// </summary>
public static string UnwrapSquarespaceBlocks(string html)
{
if (string.IsNullOrEmpty(html))
return html ?? string.Empty;

html = _unwrapStylesRegex.Replace(html, match =>
{
return _htmlElementTagRegex.IsMatch(match.Value) ? string.Empty : match.Value;
});

html = _htmlElementTagRegex.Replace(html, tag =>
{
var tagValue = tag.Value;
if (_imgSrcRegex.IsMatch(tagValue))
return tagValue;

var source = _imgSourceRegex.Match(tagValue);
var quote = source.Success ? source.Groups["q"].Value : null;
if (!source.Success)
return tagValue;

return tagValue.Insert("<source".Length, " src=" + quote + source.Groups["url"].Value + quote);
});

var sb = new StringBuilder(html.Length);
var dropping = new Stack<bool>();
var last = 0;

foreach (Match token in _tagTokenRegex.Matches(html))
{
sb.Append(html, last, token.Index - last);
last = token.Index + token.Length;

if (token.Value.StartsWith("</", StringComparison.Ordinal))
{
var drop = dropping.Count > 0 && dropping.Pop();
if (!drop)
sb.Append(token.Value);
continue;
}

var classAttr = _unwrapClassAttrRegex.Match(token.Value);
var classes = classAttr.Success ? classAttr.Groups["v"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
var isBlock = classes.Any(name => name.StartsWith("sqs-block-________", StringComparison.OrdinalIgnoreCase))
    && classes.All(name => _blockVocabulary.Contains(name, StringComparer.OrdinalIgnoreCase)
        || name.StartsWith("actions-buttons-parent-container-", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("sqscart-", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("tcpafa060", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("vidistack", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("ypcf_amarkup", StringComparison.OrdinalIgnoreCase)
        || name is "sqs-block-________" or "sqs-card-product" or "sqs-card-product-compact");

if (!HtmlSanitizer.VoidTags.Contains(token.Groups["name"].Value.ToLowerInvariant()))
dropping.Push(isBlock);
if (!isBlock)
sb.Append(token.Value);
}

sb.Append(html, last, html.Length - last);
return sb.ToString().Trim();
}

static readonly Regex _unwrapClassAttrRegex = new(@"\bclass\s*=\s*""(?<v>[^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

#endregion

static readonly Regex _scriptAndStyleRegex = new(@"<(script|style)\b[^>]*>(.|\n)*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
static readonly Regex _htmlTagRegex = new(@"<\s+|(?!a)<[!/]?[^>]*>", RegexOptions.Compiled);
static readonly Regex _paragraphCloseRegex = new(@"</\s*(div|br|/ol|h[1-5]|p|ul|li)[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
static readonly Regex _multipleSpaceRegex = new(@"[^\S\r]+", RegexOptions.Compiled);
static readonly Regex _multipleNewLineRegex = new(@"\s*\n\s*", RegexOptions.Compiled);

/// <summary>
/// Text from HTML
/// </summary>
public static string TextFromHtml(string html)
{
if (string.IsNullOrEmpty(html))
return string.Empty;

var result = _scriptAndStyleRegex.Replace(html, string.Empty);
result = _paragraphCloseRegex.Replace(result, "\n");
result = _htmlTagRegex.Replace(result, string.Empty);
result = WebUtility.HtmlDecode(result);
result = _multipleSpaceRegex.Replace(result, " ");
result = _multipleNewLineRegex.Replace(result, "\n");
return result.Trim();
}

/// <summary>
/// Truncates text to a maximum length, ending at a word boundary
/// </summary>
public static string Truncate(string text, int maxLength)
{
if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
return text ?? string.Empty;

var result = text[..maxLength];
var lastSpace = result.LastIndexOf(' ');

if (lastSpace > maxLength / 2)
result = result[..lastSpace];

return result.TrimEnd(' ', ',', '.', ';', ':') + "...";
}

/// <summary>
/// Collapses a value into a single line
/// </summary>
public static string SingleLine(string text)
{
if (string.IsNullOrEmpty(text))
return text;

var normalized = text
.Replace('\r', ' ')
.Replace('\n', ' ');

return _multipleSpaceRegex.Replace(normalized, " ").Trim();
}

/// <summary>
/// Strips the marker texts from a code and trims the result
/// </summary>
public static string Code(string code)
{
if (string.IsNullOrEmpty(code))
return code;

return code
.Replace("\n<!-- Auto variant", string.Empty)
.Replace("\n<!-- Import format", string.Empty)
.Replace("Metadata:\n", string.Empty)
.Trim();
}

/// <summary>
/// Html encode, an empty string for a null value
/// </summary>
public static string Encode(string text)
{
return WebUtility.HtmlEncode(text ?? string.Empty);
}

static readonly Regex _htmlElementTagRegex = new(@"<[a-zA-Z][^<>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
static readonly Regex _imgSrcRegex = new(@"\bsrc\s*=\s*""(?<url>[^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
static readonly Regex _imgSourceRegex = new(@"<source\b[^<>]*(?<q>"")(?<url>[^""\s]+(?:\?format=original|\?scale-mode=fill))"">", RegexOptions.IgnoreCase | RegexOptions.Compiled);

/// <summary>
/// Image urls referenced by an html, duplicates and data uris removed
/// </summary>
public static IList<string> ExtractImageUrls(string html)
{
if (string.IsNullOrEmpty(html))
return new List<string>();

return _htmlElementTagRegex
.Matches(html)
.SelectMany(tag => new[]
{
_imgSrcRegex.Match(tag.Value),
_imgSourceRegex.Match(tag.Value),
})
.Where(src => src.Success)
.Select(src => WebUtility.HtmlDecode(src.Groups["url"].Value).Trim())
.Where(src => !string.IsNullOrEmpty(src) && !src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
.Distinct()
.ToList();
}

/// <summary>
/// Replaces image src and srcset values referenced by an html with new urls
/// </summary>
public static string ReplaceImageUrls(string html, IDictionary<string, string> replacements)
{
if (string.IsNullOrEmpty(html) || replacements is null || replacements.Count == 0)
return html ?? string.Empty;

return _htmlElementTagRegex.Replace(html, tag =>
{
var tagValue = tag.Value;
var src = _imgSrcRegex.Match(tagValue);
var source = _imgSourceRegex.Match(tagValue);

string replacement = null;

//the src url is looked up first, then the source url
if (src.Success && replacements.TryGetValue(WebUtility.HtmlDecode(src.Groups["url"].Value).Trim(), out var srcReplacement))
replacement = srcReplacement;

if (replacement is null && source.Success && replacements.TryGetValue(WebUtility.HtmlDecode(source.Groups["url"].Value).Trim(), out var sourceReplacement))
replacement = sourceReplacement;

if (replacement is null)
return tagValue;

var encoded = WebUtility.HtmlEncode(replacement);

//the source url gives way to the new url, which goes into src too
if (source.Success)
tagValue = tagValue.Remove(source.Groups["url"].Index, source.Groups["url"].Length).Insert(source.Groups["url"].Index, encoded);

src = _imgSrcRegex.Match(tagValue);

var result = src.Success
    ? tagValue.Remove(src.Index, src.Length).Insert(src.Index, "src=\"" + encoded + "\"")
    : tagValue.Insert("<source".Length, " src=\"" + encoded + "\"");

return _elementEventRegex.Replace(result, string.Empty);
});
}
static readonly Regex _elementEventRegex = new(@"(?<attr>(?<=\s)on[a-zA-Z\-]+)\s*=\s*(?<value>(""[^""]*"")|('[^']*'))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

}
