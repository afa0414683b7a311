using System.Globalization;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

/// <summary>
/// Parses Squarespace url-mappings rules into redirect definitions. Only rules that can
/// be expressed as a simple nopCommerce redirect are imported; anything else is
/// reported back as ignored. The parser never throws on malformed input.
/// </summary>
public static class UrlMappingParser
{
    #region Constants

    private static readonly Regex RuleRegex = new(@"^(\S+)\s+(?:->\s+)?(\S+)(?:\s+(\d{3}))?$", RegexOptions.Compiled);

    private static readonly Regex WildcardTokenRegex = new(@"(?<!\*)\*(?!\*)", RegexOptions.Compiled);

    //wildcard segment matching could backtrack heavily on a crafted path, so the
    //wildcard regexes get a hard timeout as defense in depth (CWE-1333)
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Query key and path segment of a Squarespace store-page category filter
    /// </summary>
    public const string CategoryFilter = "category";

    #endregion

    #region Methods

    /// <summary>
    /// Parses raw url-mappings text into rules and ignored lines. CRLF and lone CR line
    /// endings are normalized before splitting.
    /// </summary>
    /// <param name="text">Raw file content</param>
    /// <returns>Parsed redirect rules and ignored lines</returns>
    public static UrlMappingResult Parse(string text)
    {
        var result = new UrlMappingResult();

        if (string.IsNullOrWhiteSpace(text))
            return result;

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        for (var i = 0; i < lines.Length; i++)
        {
            var lineNumber = i + 1;
            var raw = lines[i].Trim();

            if (raw.Length == 0 || raw.StartsWith('#') || raw.StartsWith("//", StringComparison.Ordinal))
                continue;

            var match = RuleRegex.Match(raw);
            if (!match.Success)
            {
                result.Ignored.Add(new UrlMappingIgnoredLine(lineNumber, raw, "Unrecognised line format."));
                continue;
            }

            var from = match.Groups[1].Value;
            var to = match.Groups[2].Value;
            var statusCode = match.Groups[3].Success ? int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) : SquarespaceMigrationDefaults.RecommendedMigrationStatusCode;

            if (statusCode is not (301 or 302))
            {
                result.Ignored.Add(new UrlMappingIgnoredLine(lineNumber, raw, $"Status code {statusCode} is not 301 or 302."));
                continue;
            }

            if (!from.StartsWith('/'))
            {
                result.Ignored.Add(new UrlMappingIgnoredLine(lineNumber, raw, "Source path must be root-relative."));
                continue;
            }

            var isExternal = to.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || to.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
            if (!isExternal && !to.StartsWith('/'))
            {
                result.Ignored.Add(new UrlMappingIgnoredLine(lineNumber, raw, "Target must be a root-relative path or a full http(s) URL."));
                continue;
            }

            //wildcard tokens must pair by ordinal position: every token in the target
            //must exist in the source, or the wildcard value has nothing to fill
            var fromTokens = WildcardTokenRegex.Matches(from).Select(token => token.Groups[0].Value).ToList();
            var sourcePattern = from;
            var targetPattern = to;
            var isWildcard = fromTokens.Any();

            if (isWildcard)
            {
                sourcePattern = WildcardTokenRegex.Replace(from, @"([^/]+)");

                var strayTokens = WildcardTokenRegex.Matches(to).Select(token => token.Groups[0].Value).Skip(fromTokens.Count).ToList();
                if (strayTokens.Any())
                {
                    result.Ignored.Add(new UrlMappingIgnoredLine(lineNumber, raw, $"Target wildcard {strayTokens[0]} has no matching source wildcard."));
                    continue;
                }

                var position = 0;
                targetPattern = WildcardTokenRegex.Replace(to, token => "{" + (++position).ToString(CultureInfo.InvariantCulture) + "}");
            }

            result.Rules.Add(new UrlMappingRule
            {
                LineNumber = lineNumber,
                Line = raw,
                From = from,
                To = to,
                SourcePattern = sourcePattern,
                TargetPattern = targetPattern,
                StatusCode = statusCode,
                IsWildcard = isWildcard,
                IsExternal = isExternal,
                NormalizedLine = $"{from} {to} {statusCode}"
            });
        }

        return result;
    }

    /// <summary>
    /// Checks a request path against a source pattern and returns the wildcard values
    /// in order, or null when the path does not match.
    /// </summary>
    /// <param name="pattern">Source pattern with * wildcard segments</param>
    /// <param name="path">Root-relative request path</param>
    /// <returns>Wildcard values when matched, otherwise null</returns>
    public static IList<string> MatchWildcard(string pattern, string path)
    {
        if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(path))
            return null;

        var patternSegments = pattern.Trim('/').Split('/');
        var pathSegments = path.Trim('/').Split('/');

        if (patternSegments.Length != pathSegments.Length)
            return null;

        var captures = new List<string>();

        for (var i = 0; i < patternSegments.Length; i++)
        {
            var patternSegment = patternSegments[i];
            var pathSegment = pathSegments[i];

            if (patternSegment == "*")
            {
                if (pathSegment.Length == 0)
                    return null;

                captures.Add(pathSegment);
                continue;
            }

            if (patternSegment.Contains('*'))
            {
                //segment-level [^/]+ never matches an empty capture or a nested path
                var expression = "^" + string.Join("([^/]+)", patternSegment.Split('*').Select(Regex.Escape)) + "$";

                Match segmentMatch;
                try
                {
                    segmentMatch = Regex.Match(pathSegment, expression, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
                }
                catch (RegexMatchTimeoutException)
                {
                    return null;
                }

                if (!segmentMatch.Success)
                    return null;

                for (var group = 1; group < segmentMatch.Groups.Count; group++)
                    captures.Add(segmentMatch.Groups[group].Value);

                continue;
            }

            if (!string.Equals(patternSegment, pathSegment, StringComparison.OrdinalIgnoreCase))
                return null;
        }

        return captures;
    }

    /// <summary>
    /// Applies matched wildcard values to a target pattern. Values are escaped as a
    /// single path segment so they cannot inject extra segments or query strings.
    /// </summary>
    /// <param name="targetPattern">Target pattern with {n} placeholders</param>
    /// <param name="captures">Wildcard values in order</param>
    /// <returns>The substituted target</returns>
    public static string ApplyCaptures(string targetPattern, IList<string> captures)
    {
        if (string.IsNullOrEmpty(targetPattern) || captures == null)
            return targetPattern;

        var result = targetPattern;

        for (var i = 0; i < captures.Count; i++)
            result = result.Replace("{" + (i + 1).ToString(CultureInfo.InvariantCulture) + "}", Uri.EscapeDataString(captures[i]), StringComparison.Ordinal);

        return result;
    }

    /// <summary>
    /// Orders rule specificity by the length of the literal prefix before the first
    /// wildcard, or by the whole pattern length when there is no wildcard.
    /// </summary>
    /// <param name="pattern">Source pattern</param>
    /// <returns>Specificity score, higher wins; 0 when the pattern is null</returns>
    public static int GetSpecificity(string pattern)
    {
        var wildcardIndex = pattern?.IndexOf('*') ?? -1;

        if (wildcardIndex >= 0)
            return wildcardIndex;

        return pattern?.Length ?? 0;
    }

    #endregion
}
