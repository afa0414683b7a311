using System.Globalization;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

/// <summary>
/// Defensive extraction helpers for the JsonElement of a Squarespace commerce item.
/// </summary>
public static class SquarespaceJson
{
    public static bool TryGet(this JsonElement element, string path, out JsonElement value)
    {
        value = element;
        if (value.ValueKind == JsonValueKind.Undefined || value.ValueKind == JsonValueKind.Null)
            return false;
        if (string.IsNullOrEmpty(path))
            return true;

        foreach (var segment in path.Split('.'))
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(segment, out var next) ||
                next.ValueKind == JsonValueKind.Null || next.ValueKind == JsonValueKind.Undefined)
            {
                value = default;
                return false;
            }
            value = next;
        }
        return true;
    }

    public static JsonElement? Get(this JsonElement element, string path)
        => TryGet(element, path, out var found) ? found : null;

    public static string? Str(this JsonElement element, string path)
    {
        if (!TryGet(element, path, out var found))
            return null;
        var text = found.ValueKind == JsonValueKind.String ? found.GetString() : found.GetRawText();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>First non-empty value among several candidate keys. Squarespace renames fields between export vintages.</summary>
    public static string? StrAny(this JsonElement element, params string[] paths)
    {
        foreach (var path in paths)
        {
            var value = element.Str(path);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }
        return null;
    }

    /// <summary>
    /// Tolerates a JSON number or a numeric string; returns null rather than throwing on anything else.
    /// </summary>
    public static decimal? Dec(this JsonElement element, string path)
    {
        if (!TryGet(element, path, out var found))
            return null;
        if (found.ValueKind == JsonValueKind.Number && found.TryGetDecimal(out var number))
            return number;
        if (found.ValueKind == JsonValueKind.String &&
            decimal.TryParse(found.GetString(), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return null;
    }

    /// <summary>
    /// Squarespace writes money either as a bare number or as an object carrying the value. Missing money reads as zero.
    /// </summary>
    public static decimal Money(this JsonElement element, string path) => element.MoneyN(path) ?? 0m;

    public static decimal? MoneyN(this JsonElement element, string path)
    {
        // Object form first, deliberately.
        return element.Dec(path + ".value") ?? element.Dec(path);
    }

    public static string? Currency(this JsonElement element, string path)
        => element.Str(path + ".currency")?.Trim().ToUpperInvariant();

    public static int? Int(this JsonElement element, string path)
    {
        var number = element.Dec(path);
        if (number is null) return null;
        if (number.Value > int.MaxValue) return int.MaxValue;
        if (number.Value < int.MinValue) return int.MinValue;
        return (int)Math.Round(number.Value);
    }

    public static long? Long(this JsonElement element, string path)
    {
        var number = element.Dec(path);
        if (number is null) return null;
        if (number.Value > long.MaxValue) return long.MaxValue;
        if (number.Value < long.MinValue) return long.MinValue;
        return (long)Math.Round(number.Value);
    }

    public static bool? BoolN(this JsonElement element, string path)
    {
        if (!TryGet(element, path, out var found))
            return null;
        switch (found.ValueKind)
        {
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.String:
                return bool.TryParse(found.GetString(), out var parsed) ? parsed : null;
            case JsonValueKind.Number:
                return found.TryGetInt32(out var number) ? number != 0 : null;
            default:
                return null;
        }
    }

    public static bool Bool(this JsonElement element, string path, bool defaultValue = false)
        => element.BoolN(path) ?? defaultValue;

    /// <summary>
    /// Squarespace dates arrive as ISO-8601 strings or as epoch timestamps, sometimes in milliseconds and sometimes seconds.
    /// Everything comes out as UTC so that re-running the migration produces the same row regardless of the laptop's timezone.
    /// </summary>
    public static DateTime? Date(this JsonElement element, string path)
        => ParseDate(element.Str(path));

    public static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith(@"\", StringComparison.Ordinal))
            return null;
        var trimmed = value.Trim();

        if ((trimmed.Length == 10 || trimmed.Length == 13) && trimmed.All(char.IsAsciiDigit) &&
            long.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var epoch))
        {
            var offset = trimmed.Length == 13 ? DateTimeOffset.FromUnixTimeMilliseconds(epoch) : DateTimeOffset.FromUnixTimeSeconds(epoch);
            return offset.UtcDateTime;
        }
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            return null;
        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    public static IEnumerable<JsonElement> Arr(this JsonElement element, string path)
        => element.TryGet(path, out var found) && found.ValueKind == JsonValueKind.Array
            ? found.EnumerateArray().ToList()
            : Array.Empty<JsonElement>();

    /// <summary>Array, or an object wrapping the array under one of a few known keys. Squarespace does emit both.</summary>
    public static IList<JsonElement> Nodes(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var found))
            return new List<JsonElement>();
        if (found.ValueKind == JsonValueKind.Array)
            return found.EnumerateArray().ToList();
        foreach (var wrapper in new[] { "products", "items" })
        {
            if (found.TryGet(wrapper, out var wrapped) && wrapped.ValueKind == JsonValueKind.Array)
                return wrapped.EnumerateArray().ToList();
        }
        return new List<JsonElement>();
    }

    public static IList<string> Strings(this JsonElement element, string path)
        => element.Arr(path)
            .Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList()!;

    /// <summary>Parse a raw document into a cloned root element, with a null-tolerant default.</summary>
    public static JsonElement Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return default;
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    public static string? ToJson(this JsonElement element)
        => element.ValueKind == JsonValueKind.Undefined ? null : element.GetRawText();
}
