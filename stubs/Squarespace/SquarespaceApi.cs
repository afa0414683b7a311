// Replacement of Squarespace's public API: routes, authentication, filters and cursor paging over the data folder.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace Squarespace.StandIn;

public class StandInOptions
{
    public string DataFolder { get; set; }
    public string Key { get; set; }
    /// <summary>
    /// Every list endpoint here pages by this one configurable size; Squarespace's own list
    /// endpoints return pages of at most 50 items.
    /// </summary>
    public int PageSize { get; set; } = 50;
}

public class SquarespaceApi
{
    private static readonly string[] FulfillmentStatuses = ["PENDING", "FULFILLED", "CANCELED"];
    private readonly StandInOptions _options;

    public SquarespaceApi(StandInOptions options)
    {
        _options = options;
    }

    public void Map(IEndpointRouteBuilder app)
    {
        foreach (var version in new[] { "v2", "1.1", "1.0" })
        {
            app.MapGet($"/{version}/commerce/products", context => ListAsync(context, "products", "products", Products));
            app.MapGet($"/{version}/commerce/products/{{ids}}", context => ByIdsAsync(context, "products", "products", "id"));
        }
        app.MapGet("/1.0/commerce/store_pages", context => ListAsync(context, "store_pages", "storePages", CursorOnly));
        app.MapGet("/1.0/commerce/inventory", context => ListAsync(context, "inventory", "inventory", CursorOnly));
        app.MapGet("/1.0/commerce/orders", context => ListAsync(context, "orders", "result", Orders));
        app.MapGet("/1.0/commerce/orders/{id}", context => OneAsync(context, "orders"));
        app.MapGet("/1.0/profiles", context => ListAsync(context, "profiles", "profiles", Profiles));
        app.MapGet("/1.0/profiles/{ids}", context => ByIdsAsync(context, "profiles", "profiles", "id"));
        app.MapGet("/1.0/commerce/transactions", context => ListAsync(context, "transactions", "documents", Transactions));
        app.MapGet("/1.0/commerce/transactions/{ids}", context => ByIdsAsync(context, "transactions", "documents", "id"));
        app.MapGet("/1.0/commerce/discounts", DiscountsAsync);
        app.MapGet("/1.0/authorization/website", context => WithAuth(context, () => Json(context, 200, Load(context, "website"))));
        app.MapGet("/images/{file}", ImageAsync);
        app.MapFallback(context => WithAuth(context, () => Error(context, 404, "NOT_FOUND", null, $"No resource at {context.Request.Path}.")));
    }

    #region Resources

    private delegate IEnumerable<JsonNode> Filter(HttpContext context, IEnumerable<JsonNode> items, out string error);

    private static IEnumerable<JsonNode> CursorOnly(HttpContext context, IEnumerable<JsonNode> items, out string error)
    {
        error = null;
        return items;
    }

    private static IEnumerable<JsonNode> Products(HttpContext context, IEnumerable<JsonNode> items, out string error)
    {
        var query = context.Request.Query;
        if (!ModifiedRange(context, out var after, out var before, out error))
            return null;
        if (query.ContainsKey("type"))
        {
            var types = query["type"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
            items = items.Where(p => types.Contains((string)p["type"], StringComparer.OrdinalIgnoreCase));
        }
        return InRange(items, after, before).OrderBy(p => Date(p["modifiedOn"]));
    }

    private static IEnumerable<JsonNode> Orders(HttpContext context, IEnumerable<JsonNode> items, out string error)
    {
        var query = context.Request.Query;
        if (!ModifiedRange(context, out var after, out var before, out error))
            return null;
        if (query.ContainsKey("fulfillmentStatus"))
        {
            var status = query["fulfillmentStatus"].ToString();
            if (!FulfillmentStatuses.Contains(status))
            {
                error = $"Invalid fulfillmentStatus: {status}";
                return null;
            }
            items = items.Where(o => (string)o["fulfillmentStatus"] == status);
        }
        if (query.ContainsKey("customerId"))
            items = items.Where(o => (string)o["customerId"] == query["customerId"].ToString());
        return InRange(items, after, before);
    }

    private static IEnumerable<JsonNode> Transactions(HttpContext context, IEnumerable<JsonNode> items, out string error)
    {
        var query = context.Request.Query;
        error = null;
        var after = query.ContainsKey("modifiedAfter") ? ParseDate(query["modifiedAfter"]) : null;
        var before = query.ContainsKey("modifiedBefore") ? ParseDate(query["modifiedBefore"]) : null;
        return InRange(items, after, before);
    }

    private static IEnumerable<JsonNode> Profiles(HttpContext context, IEnumerable<JsonNode> items, out string error)
    {
        var query = context.Request.Query;
        error = null;
        foreach (var part in query["filter"].ToString().Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split(',', 2);
            var value = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty;
            switch (pair[0])
            {
                case "isCustomer" or "hasAccount" when value == "true":
                    var key = pair[0];
                    items = items.Where(p => p[key]?.GetValue<bool>() == true);
                    break;
                case "email":
                    items = items.Where(p => string.Equals((string)p["email"], value, StringComparison.OrdinalIgnoreCase));
                    break;
                default:
                    error = $"Unsupported filter: {part}";
                    return null;
            }
        }
        var field = query.ContainsKey("sortField") ? query["sortField"].ToString() : "id";
        if (field is not ("createdOn" or "id" or "email" or "lastName"))
        {
            error = $"Invalid sortField: {field}";
            return null;
        }
        var ordered = items.OrderBy(p => (string)p[field], StringComparer.Ordinal);
        return query["sortDirection"].ToString() == "asc" ? ordered : ordered.Reverse();
    }

    private static bool ModifiedRange(HttpContext context, out DateTime? after, out DateTime? before, out string error)
    {
        var query = context.Request.Query;
        after = query.ContainsKey("modifiedAfter") ? ParseDate(query["modifiedAfter"]) : null;
        before = query.ContainsKey("modifiedBefore") ? ParseDate(query["modifiedBefore"]) : null;
        error = query.ContainsKey("modifiedAfter") != query.ContainsKey("modifiedBefore")
            ? "modifiedAfter and modifiedBefore must be given together"
            : null;
        return error == null;
    }

    private static IEnumerable<JsonNode> InRange(IEnumerable<JsonNode> items, DateTime? after, DateTime? before) =>
        items.Where(i => (after == null || Date(i["modifiedOn"]) > after) && (before == null || Date(i["modifiedOn"]) < before));

    private static DateTime? ParseDate(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : null;

    private static DateTime Date(JsonNode node) => ParseDate((string)node) ?? DateTime.MinValue;

    #endregion

    #region Handlers

    private Task ListAsync(HttpContext context, string resource, string listKey, Filter filter) => WithAuth(context, () =>
    {
        var query = context.Request.Query;
        var offset = 0;
        if (query.ContainsKey("cursor"))
        {
            if (query.Count > 1)
                return Error(context, 400, "INVALID_REQUEST_ERROR", "INVALID_ARGUMENT", "cursor cannot be combined with other parameters");
            if (!TryReadCursor(query["cursor"], out offset, out var filters))
                return Error(context, 400, "INVALID_REQUEST_ERROR", "INVALID_ARGUMENT", "Invalid cursor");
            context.Request.QueryString = new QueryString(filters);
        }
        var items = filter(context, Load(context, resource).AsArray().Select(i => i), out var error);
        if (error != null)
            return Error(context, 400, "INVALID_REQUEST_ERROR", "INVALID_ARGUMENT", error);
        var all = items.ToList();
        var page = all.Skip(offset).Take(_options.PageSize).Select(i => i.DeepClone()).ToList();
        var hasNext = offset + page.Count < all.Count;
        var next = hasNext ? WriteCursor(offset + page.Count, context.Request.QueryString.Value) : null;
        var body = new JsonObject
        {
            [listKey] = new JsonArray(page.ToArray()),
            ["pagination"] = new JsonObject
            {
                ["hasNextPage"] = hasNext,
                ["nextPageCursor"] = next,
                ["nextPageUrl"] = next == null ? null : $"{BaseUrl(context)}{context.Request.Path.Value!.TrimStart('/')}?cursor={next}"
            }
        };
        return Json(context, 200, body);
    });

    private Task ByIdsAsync(HttpContext context, string resource, string listKey, string idKey) => WithAuth(context, () =>
    {
        var ids = context.Request.RouteValues["ids"]!.ToString()!.Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (ids.Length > 50)
            return Error(context, 400, "INVALID_REQUEST_ERROR", "INVALID_ARGUMENT", "At most 50 ids");
        var found = Load(context, resource).AsArray().Where(i => ids.Contains((string)i[idKey])).Select(i => i.DeepClone()).ToArray();
        return Json(context, 200, new JsonObject { [listKey] = new JsonArray(found) });
    });

    private Task OneAsync(HttpContext context, string resource) => WithAuth(context, () =>
    {
        var id = context.Request.RouteValues["id"]!.ToString();
        var item = Load(context, resource).AsArray().FirstOrDefault(i => (string)i["id"] == id);
        return item == null
            ? Error(context, 404, "NOT_FOUND", null, $"No {resource} with id {id}")
            : Json(context, 200, item.DeepClone());
    });

    /// <summary>Discounts: not documented; served with offset/limit paging, as the plug-in reads them.</summary>
    private Task DiscountsAsync(HttpContext context) => WithAuth(context, () =>
    {
        var query = context.Request.Query;
        var offset = int.TryParse(query["offset"], out var o) ? Math.Max(0, o) : 0;
        var limit = int.TryParse(query["limit"], out var l) && l > 0 ? l : _options.PageSize;
        var all = Load(context, "discounts").AsArray().ToList();
        var page = all.Skip(offset).Take(limit).Select(i => i!.DeepClone()).ToArray();
        return Json(context, 200, new JsonObject
        {
            ["discounts"] = new JsonArray(page),
            ["hasNextPage"] = offset + page.Length < all.Count
        });
    });

    private async Task ImageAsync(HttpContext context)
    {
        var file = Path.GetFileName(context.Request.RouteValues["file"]!.ToString()!);
        var path = Path.Combine(_options.DataFolder, "images", file);
        if (!File.Exists(path))
        {
            context.Response.StatusCode = 404;
            return;
        }
        context.Response.ContentType = new FileExtensionContentTypeProvider().TryGetContentType(path, out var type)
            ? type
            : "application/octet-stream";
        await context.Response.SendFileAsync(path);
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Requests are never throttled here; Squarespace answers 429 once a key goes over its
    /// per-minute request limit.
    /// </summary>
    private Task WithAuth(HttpContext context, Func<Task> handler)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(context.Request.Headers.UserAgent))
            return Error(context, 400, "INVALID_REQUEST_ERROR", "MISSING_ARGUMENT", "User-Agent header is required");
        if (header != "Bearer " + _options.Key)
            return Error(context, 401, "AUTHORIZATION_ERROR", null, "Invalid API key or OAuth token.");
        return handler();
    }

    /// <summary>Reads a resource file; "{base}" in it stands for this server's own URL (image links).</summary>
    private JsonNode Load(HttpContext context, string resource)
    {
        var path = Path.Combine(_options.DataFolder, resource + ".json");
        if (!File.Exists(path))
            return resource == "website" ? new JsonObject() : new JsonArray();
        return JsonNode.Parse(File.ReadAllText(path).Replace("{base}", BaseUrl(context).TrimEnd('/')))!;
    }

    private static string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}/";

    private static string WriteCursor(int offset, string query) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{offset}|{query}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static bool TryReadCursor(string cursor, out int offset, out string query)
    {
        offset = 0;
        query = string.Empty;
        try
        {
            var text = cursor.Replace('-', '+').Replace('_', '/');
            text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(text)).Split('|', 2);
            query = parts.Length > 1 ? parts[1] : string.Empty;
            return int.TryParse(parts[0], out offset) && offset >= 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static Task Json(HttpContext context, int status, JsonNode body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(body.ToJsonString());
    }

    private static Task Error(HttpContext context, int status, string type, string subtype, string message) =>
        Json(context, status, new JsonObject
        {
            ["type"] = type,
            ["subtype"] = subtype,
            ["message"] = message,
            ["details"] = null,
            ["contextId"] = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant()
        });

    #endregion
}
