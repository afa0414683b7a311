/*
 * Provides the helpers the load step uses to read Squarespace item JSON. They turn variant options
 * into attribute pairs, test for stock data, build image map keys and pick the widest image
 * format. They also take slugs from URLs, convert weights and dimensions into base units with
 * one-time warnings, decide whether an item is published, and look for an existing nopCommerce
 * product to link by SKU or slug. Existing links are checked through the shared migration map, so
 * a product already linked to another item is not matched again.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    #region Methods

    /// <summary>
    /// Returns the variant's own attributes when it has any, and returns the list as is for
    /// non-gift-cards even when it is empty. A gift card without attributes gets one Amount pair: a
    /// positive price is formatted invariantly (25 becomes "25.00"), otherwise the variant title or
    /// SKU is used. If that is blank too, the list is empty.
    /// </summary>
    public static IList<(string Name, string Value)> GetCombinationAttributes(JsonElement variant, bool isGiftCard)
    {
        var values = GetVariantAttributes(variant);

        if (values.Any() || !isGiftCard)
            return values;

        var amount = GetPrice(SquarespaceJson.Get(variant, "pricing").GetValueOrDefault()).Price;
        var label = amount > 0
            ? amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : HtmlHelper.SingleLine(SquarespaceJson.Str(variant, "title") ?? SquarespaceJson.Str(variant, "sku"));

        return string.IsNullOrWhiteSpace(label)
            ? new List<(string Name, string Value)>()
            : [("Amount", label)];
    }

    /// <summary>
    /// Stock data counts as present only when the variant is an object whose stock property is
    /// itself an object; a missing or null stock gives false.
    /// </summary>
    public static bool HasStock(JsonElement variant)
    {
        return variant.ValueKind == JsonValueKind.Object
            && SquarespaceJson.TryGet(variant, "stock", out var stock)
            && stock.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// Joining the product id and the image id keeps keys distinct when the same image id appears
    /// under two products.
    /// </summary>
    public static string GetImageKey(string productId, string imageId)
    {
        return SquarespaceKey.For("image", productId + "/" + imageId);
    }

    /// <summary>
    /// Width is read by trimming trailing w or W characters and parsing the rest as an integer,
    /// with 0 on failure. Example: "100w", "1500w" and "orig" give 100, 1500 and 0, so "1500w" is
    /// returned. Returns null when the list is empty.
    /// </summary>
    public static string? GetLargestFormat(JsonElement image)
    {
        return SquarespaceJson.Strings(image, "availableFormats")
            .Select(format => new
            {
                Format = format,
                Width = int.TryParse(format.TrimEnd('w', 'W'), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var width) ? width : 0,
            })
            .OrderByDescending(item => item.Width)
            .Select(item => item.Format)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the first path segment, lowercased, but only when the path has at least two
    /// segments. Example: "/shop/p/mug" gives "shop", while "/mug" gives null.
    /// </summary>
    public static string? GetStorePageSlugFromUrl(string url)
    {
        var segments = WordPressExportReader.GetPath(url)?.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        return segments == null || segments.Length < 2
            ? null
            : segments[0].ToLowerInvariant();
    }

    /// <summary>
    /// Prefers urlSlug and falls back to the last path segment of fullUrl or url. In both cases
    /// only the last slash-separated part is kept, so "shop/blue-mug" becomes "blue-mug", and a
    /// blank result gives null.
    /// </summary>
    public static string? GetProductSlug(JsonElement json)
    {
        var slug = SquarespaceJson.Str(json, "urlSlug");
        if (string.IsNullOrWhiteSpace(slug))
            slug = WordPressExportReader.GetPath(SquarespaceJson.StrAny(json, "fullUrl", "url"))?.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

        var parts = slug?.Trim().Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        return parts == null || parts.Length == 0 ? null : parts[^1];
    }

    protected async Task<decimal> GetWeightAsync(MigrationContext context, JsonElement variant)
    {
        // A missing weight counts as 0. When the unit cannot be converted, a warning keyed by the
        // unit is raised once and the helper's value is still returned.
        var quantity = SquarespaceJson.Dec(variant, "shippingMeasurements.weight.value") ?? 0;
        var unit = SquarespaceJson.Str(variant, "shippingMeasurements.weight.unit");
        var (weight, converted) = await _services.WeightHelper.ToBaseWeightAsync(quantity, unit);

        if (!converted)
            await WarnOnceAsync(context, "unsupported weight unit " + unit, "Could not convert a Squarespace weight unit to the base nopCommerce weight. The product weight was set to 0: " + unit + ".");

        return weight;
    }

    protected async Task<decimal> GetDimensionAsync(MigrationContext context, JsonElement variant, string name)
    {
        // name selects length, width or height; all three share the one unit field under
        // dimensions.
        var quantity = SquarespaceJson.Dec(variant, "shippingMeasurements.dimensions." + name) ?? 0;
        var unit = SquarespaceJson.Str(variant, "shippingMeasurements.dimensions.unit");
        var (dimension, converted) = await _services.DimensionHelper.ToBaseDimensionAsync(quantity, unit);

        if (!converted)
            await WarnOnceAsync(context, "unsupported dimension unit " + unit, "Could not convert a Squarespace dimension unit to the base nopCommerce dimension. The product dimension was set to 0: " + unit + ".");

        return dimension;
    }

    protected virtual async Task<bool> CanMatchProductAsync(MigrationContext context, Product candidate, string productKey, string sku)
    {
        var existingMap = await _services.MapService.GetByNopIdAsync(context.StoreId, SquarespaceEntityType.Product, candidate.Id, "Product");
        // A candidate is usable when it has no product map or its map already points at this same
        // source key (ordinal compare). Otherwise a warning is logged once per SKU and false is
        // returned, so a product linked to a different item is not linked again.
        if (existingMap == null || string.Equals(existingMap.SourceKey, productKey, StringComparison.Ordinal))
            return true;

        await WarnOnceAsync(context, "conflicting SKU " + sku,
            $"Skip SKU '{sku}': product '{candidate.Name}' (product id {candidate.Id}) matching this SKU is already mapped to Squarespace product {existingMap.SourceKey}.");

        return false;
    }

    protected async Task<Product?> FindExistingProductAsync(MigrationContext context, string productKey, string? slug, IList<JsonElement> variants)
    {
        const string entityName = nameof(Product);

        // Sku mode tries each non-empty variant SKU in order, first as a product SKU and then as a
        // combination SKU, and returns the first usable product that is not deleted. Slug mode
        // decodes, trims and lowercases the slug and accepts the URL record only when it belongs
        // to a Product. Any other mode returns null.
        switch (context.Settings.MatchExistingProductsBy)
        {
            case MatchExistingProductsBy.Sku:
                foreach (var sku in variants.Select(variant => HtmlHelper.Code(SquarespaceJson.Str(variant, "sku"))).Where(sku => !string.IsNullOrEmpty(sku)))
                {
                    var product = await _productService.GetProductBySkuAsync(sku);
                    if (product != null && !product.Deleted && await CanMatchProductAsync(context, product, productKey, sku))
                        return product;

                    var combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(sku);
                    if (combination != null)
                    {
                        product = await _productService.GetProductByIdAsync(combination.ProductId);
                        if (product != null && !product.Deleted && await CanMatchProductAsync(context, product, productKey, sku))
                            return product;
                    }
                }
                break;

            case MatchExistingProductsBy.Slug:
                if (!string.IsNullOrWhiteSpace(slug))
                {
                    var urlRecord = await _services.UrlRecordService.GetBySlugAsync(SlugHelper.DecodeSlug(slug.Trim()).ToLowerInvariant());
                    if (urlRecord == null || urlRecord.EntityName != entityName)
                        return null;

                    var product = await _productService.GetProductByIdAsync(urlRecord.EntityId);

                    return product == null || product.Deleted ? null : product;
                }
                break;
        }

        return null;
    }

    protected async Task<bool> IsPublishedAsync(MigrationContext context, JsonElement json, string type)
    {
        var settings = context.Settings;

        // Checks run in this order: a digital item is unpublished unless downloads without a file
        // may be published, and the all-unpublished and all-published modes then decide outright.
        if (type == "DIGITAL" && !settings.PublishDownloadProductsWithoutFile)
            return false;

        switch (settings.ProductPublishMode)
        {
            case ProductPublishMode.AllUnpublished: return false;
            case ProductPublishMode.AllPublished: return true;
        }

        // Otherwise a hidden item is unpublished. A visible item follows its store page's enabled
        // flag and defaults to published when the page is unmapped or has no stored JSON.
        if (!SquarespaceJson.Bool(json, "isVisible", true))
            return false;

        var storePageId = SquarespaceJson.Str(json, "storePageId");
        var storePage = string.IsNullOrEmpty(storePageId) ? null : await _services.MapService.GetAsync(context.StoreId, SquarespaceKey.For("storePage", storePageId));

        return string.IsNullOrEmpty(storePage?.ExtraJson) || SquarespaceJson.Bool(SquarespaceJson.Parse(storePage.ExtraJson), "enabled", true);
    }
    #endregion
}
