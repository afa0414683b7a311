/*
 * Reads Squarespace list endpoints page by page through the shared client, in two styles. Cursor
 * paging follows pagination.nextPageCursor, and offset paging moves an offset forward by the
 * number of items each response returns. Both enumerators pull items out of each response with
 * GetItems. ReadAllAsync and the two count methods consume these enumerators, and the counts stop
 * early once maxPages pages have been read. Pages are fetched lazily, so a caller that stops
 * enumerating sends no further requests.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

/// <summary>Paged Squarespace list reader.</summary>
public class SquarespacePagedReader
{
    protected readonly SquarespaceClient _client;

    public SquarespacePagedReader(SquarespaceClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Looks for the list in this order: a root array, then listProperty, then each FallbackLists
    /// name in turn. It returns an empty list when none of these is an array, including when
    /// listProperty exists but holds an object.
    /// </summary>
    public static IList<JsonElement> GetItems(JsonElement json, string listProperty)
    {
        if (json.ValueKind == JsonValueKind.Array)
            return json.EnumerateArray().ToList();
        if (!string.IsNullOrEmpty(listProperty) && SquarespaceJson.TryGet(json, listProperty, out var fromProperty) && fromProperty.ValueKind == JsonValueKind.Array)
            return fromProperty.EnumerateArray().ToList();

        foreach (var candidate in SquarespaceEndpoints.FallbackLists)
        {
            if (SquarespaceJson.TryGet(json, candidate, out var array) && array.ValueKind == JsonValueKind.Array)
                return array.EnumerateArray().ToList();
        }

        return new List<JsonElement>();
    }

    public virtual async Task<IList<JsonElement>> ReadAllAsync(SquarespaceMigrationSettings settings, string path,
        IDictionary<string, string> query, string listProperty, CancellationToken cancellationToken)
    {
        var items = new List<JsonElement>();
        // Has no page limit, so every page is held in memory until the cursor enumerator stops.
        await foreach (var page in ReadPagesAsync(settings, path, query, listProperty, null, cancellationToken: cancellationToken))
            items.AddRange(page.Items);

        return items;
    }

    public virtual async Task<(int Count, bool Truncated)> CountAsync(
        SquarespaceMigrationSettings settings,
        string path,
        IDictionary<string, string> query,
        string listProperty,
        int maxPages,
        CancellationToken cancellationToken,
        Func<JsonElement, bool> itemFilter = null,
        Func<JsonElement, int> itemWeight = null)
    {
        var count = 0;
        var pages = 0;
        await foreach (var page in ReadPagesAsync(settings, path, query, listProperty, null,
            cancellationToken: cancellationToken))
        {
            // With no filter every item counts, and with no weight each item counts as 1. For
            // example, three passing items weighted 2, 1 and 4 add 7.
            count += page.Items.Where(item => itemFilter?.Invoke(item) ?? true)
                .Sum(item => itemWeight?.Invoke(item) ?? 1);
            pages++;

            // Reports truncation only when the limit is reached and more pages remain. A last page
            // landing exactly on maxPages ends the loop untruncated. The check runs after a page
            // is read, so a maxPages of zero or less still reads one page.
            if (pages >= maxPages && page.HasNextPage)
                return (count, true);
        }

        return (count, false);
    }

    public virtual async Task<(int Count, bool Truncated)> CountOffsetAsync(
        SquarespaceMigrationSettings settings,
        string path,
        IDictionary<string, string> query,
        string listProperty,
        int pageSize,
        int maxPages,
        CancellationToken cancellationToken)
    {
        var count = 0;
        var pages = 0;
        await foreach (var page in ReadOffsetPagesAsync(settings, path, query, listProperty, 0, pageSize, cancellationToken))
        {
            count += page.Items.Count;
            pages++;

            // Same limit rule as CountAsync, but it counts raw items with no filter or weight.
            if (pages >= maxPages && page.HasNextPage)
                return (count, true);
        }

        return (count, false);
    }

    public virtual async IAsyncEnumerable<SquarespacePage> ReadOffsetPagesAsync(
        SquarespaceMigrationSettings settings,
        string path,
        IDictionary<string, string> query,
        string listProperty,
        int startOffset,
        int pageSize,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A negative start offset is clamped to 0.
        var offset = Math.Max(0, startOffset);
        string previousFingerprint = null;
        while (true)
        {
            // Drops any caller-supplied offset and limit entries so the computed ones are not sent
            // twice. All other query entries are repeated on every request.
            var pageQuery = (query?.Where(pair => pair.Key != SquarespaceMigrationQueryKeys.Offset && pair.Key != "limit")
                .ToList() ?? new List<KeyValuePair<string, string>>())
                .Concat(new[]
                {
                    new KeyValuePair<string, string>(SquarespaceMigrationQueryKeys.Offset,
                        offset.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("limit", pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture))
                })
                .ToList();

            var json = await _client.GetJsonAsync(settings, path, pageQuery, cancellationToken);
            var items = GetItems(json, listProperty);
            // The raw text of the first item acts as a fingerprint. If it equals the previous
            // page's, the server ignored the offset and returned the same page again, so
            // enumeration stops before yielding a duplicate. An empty page gives null, which never
            // matches.
            var fingerprint = items.FirstOrDefault().ValueKind == JsonValueKind.Undefined
                ? null
                : items.FirstOrDefault().GetRawText();
            if (fingerprint != null && string.Equals(fingerprint, previousFingerprint, StringComparison.Ordinal))
                yield break;

            previousFingerprint = fingerprint;
            // Advances by the items actually received: offset 0 with 50 items returned makes the
            // next request use offset 50.
            offset += items.Count;
            var page = new SquarespacePage
            {
                Items = items,
                HasNextPage = SquarespaceJson.BoolN(json, "hasNextPage") ?? items.Count >= pageSize,
                Cursor = offset.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            yield return page;

            // An empty page also stops enumeration, since the offset would not move and the same
            // request would repeat forever.
            if (!page.HasNextPage || items.Count == 0)
                yield break;
        }
    }

    public virtual async IAsyncEnumerable<SquarespacePage> ReadPagesAsync(
        SquarespaceMigrationSettings settings,
        string path,
        IDictionary<string, string> firstPageQuery,
        string listProperty,
        string startCursor,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var cursor = startCursor;
        // Remembers every cursor already requested, so a server that hands back a used cursor ends
        // the loop instead of cycling.
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(cursor))
            seenCursors.Add(cursor);
        while (true)
        {
            // Later pages send only the cursor, so filters in firstPageQuery apply just to the
            // first request.
            var query = !string.IsNullOrEmpty(cursor)
                ? (new List<KeyValuePair<string, string>> { new(SquarespaceMigrationQueryKeys.Cursor, cursor) })
                : (firstPageQuery?.ToList() ?? new List<KeyValuePair<string, string>>());

            var json = await _client.GetJsonAsync(settings, path, query, cancellationToken);
            var page = new SquarespacePage
            {
                Items = GetItems(json, listProperty),
                HasNextPage = SquarespaceJson.Bool(json, "pagination.hasNextPage", false),
                Cursor = SquarespaceJson.Str(json, "pagination.nextPageCursor")
            };

            yield return page;

            if (!page.HasNextPage || string.IsNullOrEmpty(page.Cursor) || !seenCursors.Add(page.Cursor))
                yield break;

            cursor = page.Cursor;
        }
    }
}

/// <summary>One page of Squarespace list results.</summary>
public class SquarespacePage
{
    public IList<JsonElement> Items { get; set; } = new List<JsonElement>();
    public bool HasNextPage { get; set; }
    /// <summary>
    /// Holds the next page's cursor for cursor paging, or the next offset as invariant text for
    /// offset paging.
    /// </summary>
    public string Cursor { get; set; }
}
