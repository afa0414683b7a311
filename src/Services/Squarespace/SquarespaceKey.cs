/*
 * Builds and parses the string keys that identify migrated entities, each a family prefix, a colon
 * and an id. For and ToEntityType translate between families and entity types. Family and Id split
 * a key at its first colon. The hash-based builders turn emails, URLs and text into fixed-length
 * ids, StagingKey shortens over-long keys, and Slugify makes URL-safe fragments.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

/// <summary>
/// The definition of a migration key.
/// </summary>
public static class SquarespaceKey
{
    /// <summary>
    /// Family prefixes. Each must appear in both For and ToEntityType; a prefix missing from
    /// ToEntityType turns its keys back into the caller's fallback.
    /// </summary>
    public const string Site = "site";
    public const string StorePage = "storepage";
    public const string CsvCategory = "csvcategory";
    public const string Product = "product";
    public const string Variant = "variant";
    public const string Image = "image";
    public const string DigitalGood = "digitalgood";
    public const string Inventory = "inventory";
    public const string Profile = "profile";
    public const string Discount = "discount";
    public const string Order = "order";
    public const string Line = "line";
    public const string Fulfillment = "fulfillment";
    public const string Transaction = "transaction";
    public const string Guest = "guest";
    public const string Page = "page";
    public const string Post = "post";
    public const string Comment = "comment";
    public const string ContentImage = "contentimage";
    public const string Mapping = "mapping";
    public const string Placeholder = "placeholder";
    public const string NopMenu = "nopmenu";
    public const string Option = "option";
    public const string OptionValue = "optionvalue";

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters. Null hashes like the
    /// empty string. Callers lowercase the result because Convert.ToHexString emits uppercase.
    /// </summary>
    public static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));

    /// <summary>
    /// The id is not checked, so it may itself contain colons; Family still returns only the text
    /// before the first one.
    /// </summary>
    public static string For(string family, string id) => family + ":" + id;

    /// <summary>
    /// A key in the family of an entity type: the reverse of <see cref="ToEntityType"/>.
    /// </summary>
    public static string For(SquarespaceEntityType entityType, string id) => For(entityType switch
    {
        SquarespaceEntityType.Site => Site,
        SquarespaceEntityType.StorePage => StorePage,
        SquarespaceEntityType.CsvCategory => CsvCategory,
        SquarespaceEntityType.Product => Product,
        SquarespaceEntityType.ProductVariant => Variant,
        SquarespaceEntityType.ProductImage => Image,
        SquarespaceEntityType.DigitalGood => DigitalGood,
        SquarespaceEntityType.InventoryItem => Inventory,
        SquarespaceEntityType.Profile => Profile,
        SquarespaceEntityType.Discount => Discount,
        SquarespaceEntityType.Order => Order,
        SquarespaceEntityType.OrderLineItem => Line,
        SquarespaceEntityType.OrderFulfillment => Fulfillment,
        SquarespaceEntityType.Transaction => Transaction,
        SquarespaceEntityType.OrderCustomer => Guest,
        SquarespaceEntityType.Page => Page,
        SquarespaceEntityType.Post => Post,
        SquarespaceEntityType.Comment => Comment,
        SquarespaceEntityType.ContentImage => ContentImage,
        SquarespaceEntityType.UrlMapping => Mapping,
        SquarespaceEntityType.PlaceholderProduct => Placeholder,
        SquarespaceEntityType.NopMenu => NopMenu,
        SquarespaceEntityType.ProductOption => Option,
        SquarespaceEntityType.ProductOptionValue => OptionValue,
        _ => entityType.ToString().ToLowerInvariant()
    }, id);

    /// <summary>
    /// The family prefix of a key.
    /// </summary>
    public static string Family(string key)
    {
        // Family and Id both treat null and empty keys as having no parts.
        if (string.IsNullOrEmpty(key))
            return string.Empty;
        var separator = key.IndexOf(':');
        // A missing colon or a leading colon gives no family: "product:42" gives "product", while
        // ":42" gives "".
        return separator <= 0 ? string.Empty : key.Substring(0, separator);
    }

    public static string Id(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;
        var separator = key.IndexOf(':');
        // Everything after the first colon, so "line:7:3" gives "7:3". A missing or trailing colon
        // gives "", as in "product:".
        return separator < 0 || separator >= key.Length - 1 ? string.Empty : key.Substring(separator + 1);
    }

    /// <summary>
    /// A key that fits a 255-character column: longer keys are cut and finished with part of their hash.
    /// </summary>
    public static string? StagingKey(string key)
    {
        // Blank keys become null. The key is trimmed before its length is measured, so surrounding
        // spaces never force truncation.
        if (string.IsNullOrWhiteSpace(key))
            return null;
        key = key.Trim();
        // The hash suffix is taken over the whole trimmed key, so two long keys that share their
        // first characters still get different endings.
        if (key.Length <= SquarespaceMigrationDefaults.KeyMaxLength)
            return key;

        // 222 + the separator + the 32-character hash below = 255 exactly: the column is filled, not one short.
        return key.Substring(0, SquarespaceMigrationDefaults.KeyMaxLength - 33) + ":" + Hash(key).Substring(0, 32);
    }

    public static SquarespaceEntityType ToEntityType(string key, SquarespaceEntityType fallback)
    {
        // This check must run before the switch. Family of "profile:9:address" is "profile", which
        // would otherwise map to Profile. Any profile key ending in ":address" counts.
        if (Family(key) == Profile && key.EndsWith(@":address", StringComparison.Ordinal))
            return SquarespaceEntityType.ProfileAddress;

        // An unknown or empty family returns the fallback. This includes the lowercase enum name
        // that For's default branch produces, so those keys do not round-trip.
        switch (Family(key))
        {
            case Site: return SquarespaceEntityType.Site;
            case StorePage: return SquarespaceEntityType.StorePage;
            case CsvCategory: return SquarespaceEntityType.CsvCategory;
            case Product: return SquarespaceEntityType.Product;
            case Variant: return SquarespaceEntityType.ProductVariant;
            case Image: return SquarespaceEntityType.ProductImage;
            case DigitalGood: return SquarespaceEntityType.DigitalGood;
            case Inventory: return SquarespaceEntityType.InventoryItem;
            case Profile: return SquarespaceEntityType.Profile;
            case Discount: return SquarespaceEntityType.Discount;
            case Order: return SquarespaceEntityType.Order;
            case Line: return SquarespaceEntityType.OrderLineItem;
            case Fulfillment: return SquarespaceEntityType.OrderFulfillment;
            case Transaction: return SquarespaceEntityType.Transaction;
            case Guest: return SquarespaceEntityType.OrderCustomer;
            case Page: return SquarespaceEntityType.Page;
            case Post: return SquarespaceEntityType.Post;
            case Comment: return SquarespaceEntityType.Comment;
            case ContentImage: return SquarespaceEntityType.ContentImage;
            case Mapping: return SquarespaceEntityType.UrlMapping;
            case Placeholder: return SquarespaceEntityType.PlaceholderProduct;
            case NopMenu: return SquarespaceEntityType.NopMenu;
            case Option: return SquarespaceEntityType.ProductOption;
            case OptionValue: return SquarespaceEntityType.ProductOptionValue;
            default: return fallback;
        }
    }

    public static string ForProfileAddress(string profileId) => Profile + ":" + profileId + ":address";
    public static string ForGuest(string email) => For(Guest, Hash(email?.Trim().ToLowerInvariant())[..40].ToLowerInvariant());
    /// <summary>
    /// The URL is trimmed but keeps its case, so URLs that differ only in case get different keys.
    /// </summary>
    public static string ForContentImage(string url) => For(ContentImage, Hash(url?.Trim())[..40].ToLowerInvariant());
    /// <summary>
    /// Hashed exactly as given, with no trimming or case folding.
    /// </summary>
    public static string ForMapping(string normalizedLine) => For(Mapping, Hash(normalizedLine)[..40].ToLowerInvariant());
    /// <summary>
    /// Composite keys put the owner id before the child part, so Id returns "orderId:lineItemId" as
    /// one string.
    /// </summary>
    public static string ForLine(string orderId, string lineItemId) => Line + ":" + orderId + ":" + lineItemId;
    /// <summary>
    /// The index is appended in invariant decimal form, e.g. "fulfillment:A1:0" for the first
    /// fulfillment.
    /// </summary>
    public static string ForFulfillment(string orderId, int index) => Fulfillment + ":" + orderId + ":" + index;
    public static string ForOption(string productId, string attributeSlug) => Option + ":" + productId + ":" + attributeSlug;
    public static string ForOptionValue(string productId, string attributeSlug, string valueSlug) => OptionValue + ":" + productId + ":" + attributeSlug + ":" + valueSlug;

    /// <summary>URL-safe slug. Punctuation-only input gets a hash so that two names never collide on an empty slug.</summary>
    public static string Slugify(string name)
    {
        // Blank or null names share the fixed slug "untitled".
        if (string.IsNullOrWhiteSpace(name))
            return "untitled";

        var builder = new StringBuilder(name.Length);
        var previousWasDash = false;
        // Only ASCII a–z and 0–9 are kept. Any run of other characters, including accented
        // letters, becomes one dash, and leading runs are dropped because the builder is still
        // empty. For example "Café Crème!" becomes "caf-cr-me".
        foreach (var c in name.Trim().ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                builder.Append(c);
                previousWasDash = false;
            }
            else if (!previousWasDash && builder.Length > 0)
            {
                builder.Append('-');
                previousWasDash = true;
            }
        }

        // Removes the dash left by trailing punctuation.
        var slug = builder.ToString().Trim('-');
        if (slug.Length == 0)
            return Hash(name)[..16].ToLowerInvariant();
        // Slugs over 60 characters become 40 characters, a dash and 12 hash characters, 53 in all.
        // Long names that share a prefix therefore still differ.
        return slug.Length > 60 ? slug[..40] + "-" + Hash(name)[..12].ToLowerInvariant() : slug;
    }
}
