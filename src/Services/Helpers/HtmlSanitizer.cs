/*
 * Removes scripting from an HTML string in one left-to-right scan, copying text and accepted tags
 * into a StringBuilder. Sanitize finds each '<' and decides whether a start tag, end tag, comment,
 * CDATA section, declaration or plain '<' follows. ParseTag reads the tag name and attributes into
 * one reused list. Some elements are dropped with their content, some have their content escaped
 * as text and get an explicit end tag, and all other tags are copied without the attributes
 * IsDangerousAttribute flags, whose values are first normalized by FoldUrlSignificantCharacters.
 */
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;

public static class HtmlSanitizer
{
    /// <summary>
    /// Elements without content: a closing tag naming one of these is dropped, and no matching end
    /// tag is ever searched for them.
    /// </summary>
    internal static readonly HashSet<string> VoidTags = new(StringComparer.Ordinal)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input",
        "link", "meta", "param", "source", "track", "wbr",
    };

    /// <summary>
    /// Elements removed together with everything up to their matching end tag.
    /// </summary>
    private static readonly HashSet<string> ContentRemovedTags = new(StringComparer.Ordinal)
    {
        "head", "noscript", "object", "script", "style", "template", "title",
    };

    /// <summary>
    /// Elements that are kept, but whose content is written as text with tag-like '&lt;' escaped,
    /// followed by a generated end tag.
    /// </summary>
    private static readonly HashSet<string> PreserveContentTags = new(StringComparer.Ordinal)
    {
        "math", "noframes", "noembed", "textarea", "xmp",
    };

    /// <summary>
    /// Attributes whose folded value is checked against the script-capable URI prefixes.
    /// </summary>
    private static readonly HashSet<string> UriAttributeNames = new(StringComparer.Ordinal)
    {
        "action", "href", "src", "xlink:href",
    };

    /// <summary>
    /// Attributes checked like the URI set and also rejected when the folded value contains "url("
    /// or "image-set(" anywhere.
    /// </summary>
    private static readonly HashSet<string> UrlAttributeNames = new(StringComparer.Ordinal)
    {
        "background", "cite", "formaction", "icon", "manifest", "poster",
    };

    /// <summary>
    /// Matches decimal or hex numeric references with an optional semicolon, so both "&amp;#x6A"
    /// and "&amp;#106;" are found.
    /// </summary>
    private static readonly Regex CharacterReferenceRegex = new(
        "&#(?:[xX](?<hex>[0-9A-Fa-f]+)|(?<decimal>[0-9]+));?",
        RegexOptions.Compiled);
    /// <summary>
    /// These three named references need their semicolon and match in any letter case; they are
    /// decoded before WebUtility.HtmlDecode runs.
    /// </summary>
    private static readonly Regex HtmlEntityRegex = new(
        "&(?<named>Tab|NewLine|colon);",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static bool IsWhitespace(char value)
    {
        // HTML's whitespace set; vertical tab and other Unicode spaces do not count.
        return value is '\t' or '\n' or '\f' or '\r' or ' ';
    }

    private static bool IsLetter(char value)
    {
        // ASCII letters only, so a '<' followed by a non-ASCII letter is not treated as a tag.
        return (value >= 'a' && value <= 'z') || (value >= 'A' && value <= 'Z');
    }

    private static bool LooksLikeTag(string html, int index)
    {
        // False when index is past the end, so a trailing '<' never counts as a tag start.
        return index < html.Length && (IsLetter(html[index]) || html[index] is '/' or '!' or '?');
    }

    private static string ReadTagName(string html, int start, int end)
    {
        // Lowercases only ASCII A–Z by adding 32, so "IMG" becomes "img" and other characters are
        // copied as they are; this lets the ordinal set lookups match names in any case.
        return string.Create(end - start, (html, start), static (span, state) =>
        {
            for (var index = 0; index < span.Length; index++)
            {
                var value = state.html[state.start + index];
                span[index] = value is >= 'A' and <= 'Z' ? (char)(value + 32) : value;
            }
        });
    }

    private static string FoldUrlSignificantCharacters(string value)
    {
        // Numeric references are decoded first, then the three named ones, then any other
        // entities, after which every character up to space and every control character is removed
        // and the rest lowercased. For example "Java&#x09;Script&colon;alert" becomes
        // "javascript:alert".
        var decoded = CharacterReferenceRegex.Replace(value, reference =>
        {
            var isHex = reference.Groups["hex"].Success;
            // Leading zeros are trimmed so padding does not count toward the eight-digit limit; an
            // all-zero reference parses as 0, which is then rejected.
            var digits = (isHex ? reference.Groups["hex"].Value : reference.Groups["decimal"].Value).TrimStart('0');
            var styles = isHex ? NumberStyles.HexNumber : NumberStyles.None;
            // Too many significant digits, or a failed parse, yields U+FFFD instead of a
            // character.
            if (digits.Length > 8
                || !long.TryParse(digits.Length == 0 ? "0" : digits, styles, CultureInfo.InvariantCulture, out var codePoint))
            {
                return "\uFFFD";
            }

            // Only 1–0xD7FF and 0xE000–0x10FFFF are accepted; zero and surrogate code points
            // become U+FFFD, as does anything above 0x10FFFF.
            var isValid = codePoint <= 0xDFFF
                ? codePoint > 0 && codePoint < 0xD800
                : codePoint <= 0x10FFFF;
            if (!isValid)
            {
                return "\uFFFD";
            }

            // Code points above 0xFFFF come back as a surrogate pair.
            return char.ConvertFromUtf32((int)codePoint);
        });

        decoded = HtmlEntityRegex.Replace(decoded, reference =>
            reference.Groups["named"].Value.ToLowerInvariant() switch
            {
                "tab" => "\t",
                "colon" => ":",
                _ => "\n",
            });

        decoded = WebUtility.HtmlDecode(decoded);

        // Removing characters at or below space means "java script:" and "java\nscript:" both fold
        // to "javascript:" before the prefix tests.
        return new string(decoded
            .Where(character => character > ' ' && !char.IsControl(character))
            .ToArray())
            .ToLowerInvariant();
    }

    private static bool IsDangerousUri(string value)
    {
        // Ordinal prefix tests on an already folded value. An SVG data URI passes only with the
        // exact "data:image/svg+xml;charset=utf-8," prefix and only if "<script" does not
        // immediately follow it.
        return value.StartsWith("javascript:", StringComparison.Ordinal)
            || value.StartsWith("vbscript:", StringComparison.Ordinal)
            || value.StartsWith("data:text/html", StringComparison.Ordinal)
            || (value.StartsWith("data:image/svg+xml", StringComparison.Ordinal)
                && (!value.StartsWith("data:image/svg+xml;charset=utf-8,", StringComparison.Ordinal)
                    || value.StartsWith("data:image/svg+xml;charset=utf-8,<script", StringComparison.Ordinal)));
    }

    private static bool IsDangerousAttribute(TagAttribute attribute)
    {
        // Returns true when the attribute must be dropped from the tag.
        var name = attribute.Name;
        // Names starting with "on" and srcdoc are dropped whatever their value, including when
        // they have none.
        if (name.StartsWith("on", StringComparison.Ordinal) || name == "srcdoc")
        {
            return true;
        }

        // An attribute written without '=' has a null value, so only the name checks above apply
        // to it.
        if (attribute.Value is null)
        {
            return false;
        }

        if (UriAttributeNames.Contains(name))
        {
            return IsDangerousUri(FoldUrlSignificantCharacters(attribute.Value));
        }

        if (UrlAttributeNames.Contains(name))
        {
            var value = FoldUrlSignificantCharacters(attribute.Value);
            return IsDangerousUri(value)
                || value.Contains("url(", StringComparison.Ordinal)
                || value.Contains("image-set(", StringComparison.Ordinal);
        }

        // For style, the folded value is only tested for a leading "on".
        return name == "style"
            && FoldUrlSignificantCharacters(attribute.Value).StartsWith("on", StringComparison.Ordinal);
    }

    private static int ParseTag(
        string html,
        int nameStart,
        List<TagAttribute> attributes,
        out int nameEnd,
        out bool selfClosed)
    {
        // The list is shared across calls, so it is cleared first to keep attributes from an
        // earlier tag out of this one.
        attributes.Clear();
        selfClosed = false;

        // The name runs from nameStart to whitespace, '/' or '>'; nameEnd is set before any
        // attribute is read.
        var index = nameStart;
        while (index < html.Length && !IsWhitespace(html[index]) && html[index] is not '/' and not '>')
        {
            index++;
        }

        nameEnd = index;

        while (index < html.Length)
        {
            // Whitespace and lone slashes between attributes are skipped; "/>" ends the tag as
            // self-closed, so "<br/>" returns the index just past '>'.
            while (index < html.Length && (IsWhitespace(html[index]) || html[index] == '/'))
            {
                if (html[index] == '/' && index + 1 < html.Length && html[index + 1] == '>')
                {
                    selfClosed = true;
                    return index + 2;
                }

                index++;
            }

            // Returns -1 when the input ends before the tag is closed.
            if (index >= html.Length)
            {
                return -1;
            }

            if (html[index] == '>')
            {
                return index + 1;
            }

            // The post-increment always consumes at least one character, so an attribute name
            // starting with '=' still moves the scan forward.
            var attributeNameStart = index++;
            while (index < html.Length
                && !IsWhitespace(html[index])
                && html[index] is not '/' and not '>' and not '=')
            {
                index++;
            }

            var attributeName = ReadTagName(html, attributeNameStart, index);
            var valueSeparatorIndex = index;
            while (valueSeparatorIndex < html.Length && IsWhitespace(html[valueSeparatorIndex]))
            {
                valueSeparatorIndex++;
            }

            // No '=' follows, so the attribute gets a null value and its span covers only the
            // name.
            if (valueSeparatorIndex >= html.Length || html[valueSeparatorIndex] != '=')
            {
                attributes.Add(new TagAttribute(attributeNameStart, index, attributeName, null));
                index = valueSeparatorIndex;
                continue;
            }

            valueSeparatorIndex++;
            while (valueSeparatorIndex < html.Length && IsWhitespace(html[valueSeparatorIndex]))
            {
                valueSeparatorIndex++;
            }

            // An '=' with nothing after it leaves the tag unfinished, so -1 is returned.
            if (valueSeparatorIndex >= html.Length)
            {
                return -1;
            }

            string? attributeValue;
            var quote = html[valueSeparatorIndex];
            if (quote is '"' or '\'')
            {
                // A quoted value ends at the next identical quote with no escaping, so a '>'
                // inside quotes belongs to the value; a missing closing quote gives -1.
                var valueEndIndex = html.IndexOf(html[valueSeparatorIndex], valueSeparatorIndex + 1);
                if (valueEndIndex < 0)
                {
                    return -1;
                }

                attributeValue = html[(valueSeparatorIndex + 1)..valueEndIndex];
                index = valueEndIndex + 1;
            }
            else if (html[valueSeparatorIndex] == '>')
            {
                // For "a= >" the value is empty and the '>' is left for the outer loop to close
                // the tag.
                attributeValue = string.Empty;
                index = valueSeparatorIndex;
            }
            else
            {
                // An unquoted value runs to whitespace or '>', so a '/' is kept, as in "href=x/>".
                index = valueSeparatorIndex;
                while (index < html.Length && !IsWhitespace(html[index]) && html[index] != '>')
                {
                    index++;
                }

                attributeValue = html[valueSeparatorIndex..index];
            }

            // The span runs from the name to the end of the value, quotes included;
            // AppendSanitizedTag copies this span verbatim.
            attributes.Add(new TagAttribute(attributeNameStart, index, attributeName, attributeValue));
        }

        return -1;
    }

    private static int FindClosingTag(string html, int index, string tagName)
    {
        // Looks for "</" plus tagName in ASCII-insensitive case, followed by the end of input,
        // whitespace, '/' or '>', so "</scripts>" does not close "script". Returns the index of
        // that '<', or html.Length when none is found.
        var findIndex = html.IndexOf("</", index, StringComparison.Ordinal);
        while (findIndex >= 0)
        {
            var nameEndIndex = findIndex + 2 + tagName.Length;
            // If the remaining text is too short to hold the name, no later "</" can match either.
            if (nameEndIndex > html.Length)
            {
                break;
            }

            var isMatch = true;
            for (var nameIndex = 0; nameIndex < tagName.Length && isMatch; nameIndex++)
            {
                var value = html[findIndex + 2 + nameIndex];
                isMatch = (value is >= 'A' and <= 'Z' ? (char)(value + 32) : value)
                    == tagName[nameIndex];
            }

            if (isMatch && (nameEndIndex == html.Length
                || IsWhitespace(html[nameEndIndex]) || html[nameEndIndex] is '/' or '>'))
            {
                return findIndex;
            }

            findIndex = html.IndexOf("</", findIndex + 2, StringComparison.Ordinal);
        }

        return html.Length;
    }

    private static int SkipEndTag(string html, int index, List<TagAttribute> tempAttributes)
    {
        // index points at "</"; the end tag is parsed and the position after it returned, or
        // html.Length if it cannot be parsed, which discards the rest of the input.
        if (index >= html.Length)
        {
            return html.Length;
        }

        var parsedIndex = ParseTag(html, index + 2, tempAttributes, out _, out _);
        if (parsedIndex >= 0)
        {
            return parsedIndex;
        }

        return html.Length;
    }

    private static int SkipComment(string html, int index)
    {
        // index is just after "<!--"; "<!-->" and "<!--->" end at once.
        if (index < html.Length && html[index] == '>')
        {
            return index + 1;
        }

        if (index + 1 < html.Length && html[index] == '-' && html[index + 1] == '>')
        {
            return index + 2;
        }

        // Otherwise the comment ends at whichever of "-->" or "--!>" comes first; an unterminated
        // comment consumes the rest of the input.
        var hyphenStandardIndex = html.IndexOf("-->", index, StringComparison.Ordinal);
        var hyphenNonStandardIndex = html.IndexOf("--!>", index, StringComparison.Ordinal);
        if (hyphenStandardIndex < 0 && hyphenNonStandardIndex < 0)
        {
            return html.Length;
        }

        if (hyphenStandardIndex < 0 || (hyphenNonStandardIndex >= 0 && hyphenStandardIndex >= hyphenNonStandardIndex))
        {
            return hyphenNonStandardIndex + 4;
        }

        return hyphenStandardIndex + 3;
    }

    private static void AppendSanitizedTag(
        StringBuilder builder,
        string html,
        int start,
        int end,
        int nameEnd,
        List<TagAttribute> tempAttributes,
        bool isEmptyElement)
    {
        // With no flagged attribute the original tag text is copied unchanged.
        if (!tempAttributes.Exists(IsDangerousAttribute))
        {
            builder.Append(html, start, end - start);
            return;
        }

        // Otherwise the tag is rebuilt from its name, each kept attribute's span after a single
        // space, and "/>" or ">", so the original spacing between attributes is lost.
        builder.Append(html, start, nameEnd - start);
        foreach (var attribute in tempAttributes.Where(attribute => !IsDangerousAttribute(attribute)))
        {
            builder.Append(' ').Append(html, attribute.Start, attribute.End - attribute.Start);
        }

        builder.Append(isEmptyElement ? "/>" : ">");
    }

    private static void AppendContentAsText(
        StringBuilder builder,
        string html,
        int start,
        int length,
        string tagName)
    {
        var end = start + length;
        var index = start;
        // Each '<' that could start a tag is written escaped, so nothing inside the element is
        // parsed as markup; textarea content takes a separate branch.
        while (index < end)
        {
            if (html[index] != '<' || !LooksLikeTag(html, index + 1))
            {
                builder.Append(html[index]);
                index++;
                continue;
            }

            if (tagName != "textarea")
            {
                builder.Append("&lt;");
                index++;
                continue;
            }

            if (string.CompareOrdinal(html, index, "&amp;", 0, 4) == 0)
            {
                builder.Append(' ');
                index += 4;
            }
            else
            {
                builder.Append("&amp;lt;");
                index++;
            }
        }
    }

    public static string Sanitize(string html)
    {
        // Null returns an empty string and an empty string returns itself.
        if (string.IsNullOrEmpty(html))
        {
            return html ?? string.Empty;
        }

        var builder = new StringBuilder(html.Length);
        var tempAttributes = new List<TagAttribute>();
        var index = 0;

        while (index < html.Length)
        {
            var tagStart = html.IndexOf('<', index);
            if (tagStart < 0)
            {
                builder.Append(html, index, html.Length - index);
                break;
            }

            // Text between tags is copied unchanged, entities included.
            builder.Append(html, index, tagStart - index);
            // The '\0' sentinel stands for a '<' at the very end, which reaches the last branch
            // and is written as "&lt;".
            var tagSecondChar = tagStart + 1 < html.Length ? html[tagStart + 1] : '\0';

            if (tagStart + 1 < html.Length && IsLetter(tagSecondChar))
            {
                var nextIndex = ParseTag(html, tagStart + 1, tempAttributes, out var nameEnd, out var isEmptyElement);
                if (nextIndex < 0)
                {
                    // An unterminated start tag stops the scan, so that tag and everything after
                    // it are dropped.
                    break;
                }

                index = nextIndex;
                var tagName = ReadTagName(html, tagStart + 1, nameEnd);

                if (ContentRemovedTags.Contains(tagName))
                {
                    // A self-closed "<script/>" removes just the tag; otherwise everything through
                    // the matching end tag goes, or the rest of the input when none exists.
                    if (!isEmptyElement)
                    {
                        index = SkipEndTag(html, FindClosingTag(html, nextIndex, tagName), tempAttributes);
                    }

                    continue;
                }

                // Void tags get the same append but skip the preserve-content handling below.
                if (VoidTags.Contains(tagName))
                {
                    AppendSanitizedTag(builder, html, tagStart, nextIndex, nameEnd, tempAttributes, isEmptyElement);
                    continue;
                }

                AppendSanitizedTag(builder, html, tagStart, nextIndex, nameEnd, tempAttributes, isEmptyElement);

                if (PreserveContentTags.Contains(tagName))
                {
                    if (!isEmptyElement)
                    {
                        var contentEnd = FindClosingTag(html, nextIndex, tagName);
                        AppendContentAsText(builder, html, nextIndex, contentEnd - nextIndex, tagName);
                        index = SkipEndTag(html, contentEnd, tempAttributes);
                    }

                    // The end tag is written even for a self-closed tag, so "<textarea/>" becomes
                    // "<textarea/></textarea>".
                    builder.Append("</").Append(tagName).Append('>');
                }
            }
            else if (tagSecondChar == '/' && tagStart + 2 < html.Length && IsLetter(html[tagStart + 2]))
            {
                var nextIndex = ParseTag(html, tagStart + 2, tempAttributes, out var nameEnd, out _);
                if (nextIndex < 0)
                {
                    break;
                }

                var tagName = ReadTagName(html, tagStart + 2, nameEnd);
                // End tags of void or removed elements are dropped; an end tag that carries
                // attributes is reduced to "</name>".
                if (!VoidTags.Contains(tagName) && !ContentRemovedTags.Contains(tagName))
                {
                    if (tempAttributes.Count == 0)
                    {
                        builder.Append(html, tagStart, nextIndex - tagStart);
                    }
                    else
                    {
                        builder.Append(html, tagStart, nameEnd - tagStart).Append('>');
                    }
                }

                index = nextIndex;
            }
            else if (tagSecondChar == '/' && tagStart + 2 < html.Length)
            {
                // "</" followed by a non-letter, such as "</>" or "</ x>", is removed up to the
                // next '>'.
                var tagClose = html[tagStart + 2] == '>' ? tagStart + 2 : html.IndexOf('>', tagStart + 2);
                index = tagClose < 0 ? html.Length : tagClose + 1;
            }
            else if (tagSecondChar == '!' && string.CompareOrdinal(html, tagStart, "<!--", 0, 4) == 0)
            {
                index = SkipComment(html, tagStart + 4);
            }
            else if (tagSecondChar == '!' && string.CompareOrdinal(html, tagStart, "<![CDATA[", 0, 9) == 0)
            {
                var cdataEnd = html.IndexOf("]]>", tagStart + 9, StringComparison.Ordinal);
                index = cdataEnd < 0 ? html.Length : cdataEnd + 3;
            }
            else if ((tagSecondChar == '!' || tagSecondChar == '?') && tagStart + 1 < html.Length)
            {
                // Other "<!" and "<?" constructs, such as a doctype, are removed up to the next
                // '>'.
                var declarationEnd = html.IndexOf('>', tagStart + 2);
                index = declarationEnd < 0 ? html.Length : declarationEnd + 1;
            }
            else
            {
                // A '<' that starts nothing recognised is escaped and the scan resumes right after
                // it.
                builder.Append("&lt;");
                index = tagStart + 1;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Start and End are offsets into the original string, Name is lowercased, and Value is the raw
    /// undecoded text or null when there was no '='.
    /// </summary>
    private readonly record struct TagAttribute(int Start, int End, string Name, string? Value);
}
