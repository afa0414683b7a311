/*
 * Copies one Squarespace store item, given as parsed JSON plus its variant list, onto a
 * nopCommerce Product, and creates the placeholder download record for digital goods.
 * FillProductAsync only sets fields in memory and never saves. The caller must insert or update
 * the product afterwards, and SaveDownloadAsync needs that saved product because it records
 * product.Id as the map parent. Admin-editable fields are rewritten only when isNew is true or the
 * overwrite setting is on, and nopCommerce defaults are applied only when isNew is true. SKU and
 * inventory handling differ between single-variant and multi-variant items.
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Field mapping from the Squarespace product/store-item JSON into nopCommerce Product entities.
/// </summary>
public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task FillProductAsync(MigrationContext context, Product product,
        JsonElement json, string type, IList<JsonElement> variants, bool isNew)
    {
        var settings = context.Settings;
        // Name falls back to the URL slug and then to the literal "Product", so the product never
        // gets an empty name.
        var title = HtmlHelper.SingleLine(json.Str("name")) ?? GetProductSlug(json) ?? "Product";
        // Zero variants also counts as single-variant. In that case firstVariant is a default
        // JsonElement whose ValueKind is Undefined, and the Object checks below guard against it.
        var singleVariant = variants.Count <= 1;
        var firstVariant = variants.FirstOrDefault();

        product.Name = CommonHelper.EnsureMaximumLength(title, 400);
        product.FullDescription = await CleanHtmlAsync(context, json.Str("description"), title);
        if (settings.GenerateShortDescription)
        {
            // The short description is derived from the cleaned full description: tags are
            // stripped, the text is shortened to 400 characters and then HTML-encoded.
            product.ShortDescription = HtmlHelper.Encode(
                HtmlHelper.Truncate(HtmlHelper.TextFromHtml(product.FullDescription), 400));
        }

        product.MetaTitle = CommonHelper.EnsureMaximumLength(
            HtmlHelper.SingleLine(json.Str("seoOptions.title")), 400);
        product.MetaDescription = json.Str("seoOptions.description");
        product.MetaKeywords = null;

        var storePageId = json.Str("storePageId");
        // The parent store page is found through its migration map. Its stored title names the
        // primary category in the admin comment, and the raw storePageId is used when the page has
        // no map or no title.
        MigrationMap parentMap = string.IsNullOrEmpty(storePageId) ? null
            : await _services.MapService.GetAsync(context.StoreId,
                SquarespaceKey.For("storePage", storePageId));
        var parentName = string.IsNullOrEmpty(parentMap?.ExtraJson) ? storePageId
            : SquarespaceJson.Str(SquarespaceJson.Parse(parentMap.ExtraJson), "title") ?? storePageId;
        var comment = $"""
            Migrated from Squarespace.
            site_url: {json.Str("url")}
            type: {type}
            primary_category: {parentName}
            """;
        if (!json.Bool("isVisible", true))
        {
            comment += "until available";
        }

        // Publish state is admin-editable, so an update leaves it alone unless the overwrite
        // setting is on.
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            product.Published = await IsPublishedAsync(context, json, type);
        }

        // Price from the first variant, else from the item itself.
        var (price, compare) = firstVariant.ValueKind == JsonValueKind.Object
            && firstVariant.TryGet("pricing", out var variantPricing) ? GetPrice(variantPricing)
            : json.TryGet("pricing", out var top) ? GetPrice(top) : (decimal.Zero, decimal.Zero);
        if (!singleVariant)
        {
            // Multi-variant items can't fit multiple prices on the one product row, so the
            // displayed price is the lowest variant price.
            price = variants.Select(variant => GetPrice(variant.Get("pricing").GetValueOrDefault())
                .Price).DefaultIfEmpty(price).Min();
            // Example: variant prices of 12.00, 9.50 and 15.00 give Price 9.50 and OldPrice 0,
            // since no compare-at price is carried for multi-variant items.
            compare = decimal.Zero;
        }
        product.Price = price;
        product.OldPrice = compare;

        // Shipped-product dimensions come from the first variant.
        product.Weight = firstVariant.ValueKind == JsonValueKind.Object
            ? await GetWeightAsync(context, firstVariant) : decimal.Zero;
        // With no variant object only the weight is reset to zero; length, width and height keep
        // their current values.
        if (firstVariant.ValueKind == JsonValueKind.Object)
        {
            product.Length = await GetDimensionAsync(context, firstVariant, "length");
            product.Width = await GetDimensionAsync(context, firstVariant, "width");
            product.Height = await GetDimensionAsync(context, firstVariant, "height");
        }

        // Service, gift-card and digital items are not shipped. Every other type, including
        // unknown ones, is treated as shippable.
        product.IsShipEnabled = type is not ("SERVICE" or "GIFT_CARD" or "DIGITAL");
        product.IsGiftCard = type == "GIFT_CARD";
        if (product.IsGiftCard)
        {
            // Gift cards become virtual with no fixed amount; amounts are carried by the variant
            // attributes (see GetCombinationAttributes).
            product.GiftCardType = GiftCardType.Virtual;
            product.OverriddenGiftCardAmount = null;
        }
        product.IsDownload = type == "DIGITAL";
        if (product.IsDownload)
        {
            // Digital goods get unlimited downloads that activate once the order is paid. No file
            // is transferred; only a note with the file name, when one exists, is added to the
            // admin comment.
            product.UnlimitedDownloads = true;
            product.MaxNumberOfDownloads = 0;
            product.DownloadExpirationDays = null;
            product.DownloadActivationType = DownloadActivationType.WhenOrderIsPaid;
            product.HasUserAgreement = false;
            var fileName = json.StrAny(["visibleFileName", "fileName", "filename"]);
            comment += "zip" + (string.IsNullOrEmpty(fileName) ? string.Empty : $": {fileName}") + "\n";
        }
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            product.IsTaxExempt = false;
            product.TaxCategoryId = settings.DefaultTaxCategoryId;
        }
        product.AdminComment = comment;

        // Gift cards never count as lacking stock. keepStock is true only for an existing product
        // where some variant has no stock object, and then the product's current inventory mode
        // and backorder setting are left untouched.
        var anyVariantWithoutStock = !product.IsGiftCard && variants.Any(variant => !HasStock(variant));
        var keepStock = !isNew & anyVariantWithoutStock;
        // WarnedOnce.Add returns false for a key it already holds, so this info line is logged at
        // most once per context.
        if (anyVariantWithoutStock && context.WarnedOnce.Add("StockNotMigrated"))
        {
            await LogAsync(context, MigrationLogLevel.Info,
                "Stock isn't migrated: products with stock limits are imported as unlimited (no in-stock limit).");
        }
        // True only when at least one variant exists and each is either flagged unlimited or has
        // no stock object. Example: one unlimited variant plus one with a stock object and no
        // unlimited flag gives false.
        var allVariantsUnlimited = variants.Any()
            && variants.All(variant => variant.Bool("stock.unlimited") || !HasStock(variant));

        if (singleVariant)
        {
            product.Sku = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(firstVariant.Str("sku")), 400);
            product.Gtin = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(
                firstVariant.StrAny(["upc", "gtin"])), 400);
            product.ManufacturerPartNumber = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(firstVariant.Str("mpn")), 400);

            // Stock is managed only when the single variant has a stock object, is not flagged
            // unlimited, and the item is not a gift card; SaveSingleStockAsync then copies the
            // quantity.
            var limitedStock = HasStock(firstVariant) && !firstVariant.Bool("stock.unlimited") && !product.IsGiftCard;
            if (!keepStock)
            {
                product.ManageInventoryMethod = limitedStock
                    ? ManageInventoryMethod.ManageStock
                    : ManageInventoryMethod.DontManageStock;
                product.BackorderMode = BackorderMode.NoBackorders;
            }
            product.AllowAddingOnlyExistingAttributeCombinations = false;
        }
        else
        {
            // Optional store-setting SKU composed from the item URL slug.
            product.Sku = string.IsNullOrWhiteSpace(settings.ProductSkuForMultiVariant) ? null
                : CommonHelper.EnsureMaximumLength(settings.ProductSkuForMultiVariant
                    .Replace("{url}", GetProductSlug(json) ?? string.Empty,
                        StringComparison.OrdinalIgnoreCase), 400);
            // Example for the SKU above: a setting of "SQ-{url}" with slug "blue-mug" gives
            // "SQ-blue-mug", and an empty setting leaves the SKU null. Gtin and MPN are cleared on
            // multi-variant products.
            product.Gtin = null;
            product.ManufacturerPartNumber = null;
            if (!keepStock)
            {
                product.ManageInventoryMethod = allVariantsUnlimited || product.IsGiftCard
                    ? ManageInventoryMethod.DontManageStock
                    : ManageInventoryMethod.ManageStockByAttributes;   // per-variant stock comes from the combos
                product.BackorderMode = BackorderMode.NoBackorders;
            }
            // Multi-variant products only allow buying attribute combinations that exist.
            product.AllowAddingOnlyExistingAttributeCombinations = true;
        }

        // The warehouse always comes from the store setting on every run, replacing any warehouse
        // chosen by an admin, and multiple warehouses are switched off.
        product.WarehouseId = settings.DefaultWarehouseId;
        product.UseMultipleWarehouses = false;
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            product.LimitedToStores = settings.LimitToTargetStore;
        }

        // UpdatedOnUtc follows the source modification date when present, else the current time.
        product.UpdatedOnUtc = json.Date("modifiedOn") ?? DateTime.UtcNow;

        // Everything below runs only when isNew is true, so later updates never reset these
        // defaults.
        if (!isNew)
        {
            return;
        }
        // Only set nopCommerce defaults when the product is first created.
        product.ProductType = ProductType.SimpleProduct;

        // The first product template's id is cached in the context under a fixed key, so the
        // template list is read once per context. The id is 0 when no template exists.
        product.ProductTemplateId = await context.GetOrAddAsync(
            "default-product-template", async () =>
                (await _productTemplateService.GetAllProductTemplatesAsync()).FirstOrDefault()?.Id ?? 0);
        product.VisibleIndividually = true;
        product.AllowCustomerReviews = true;
        product.OrderMinimumQuantity = 1;
        product.OrderMaximumQuantity = 10000;
        product.LowStockActivity = LowStockActivity.Nothing;
        product.NotifyAdminForQuantityBelow = 1;
        product.MinStockQuantity = 0;
        product.DisplayStockAvailability = true;
        product.DisplayStockQuantity = false;
        product.AllowBackInStockSubscriptions = false;
        product.MarkAsNew = false;
        product.DisplayOrder = 0;
        product.SubjectToAcl = false;
        product.Deleted = false;
        // CreatedOnUtc uses the source creation date when present.
        product.CreatedOnUtc = json.Date("createdOn") ?? DateTime.UtcNow;
    }

    protected async Task SaveDownloadAsync(MigrationContext context, Product product, JsonElement json, string productKey)
    {
        // Returns at once for non-download products, or when the product already points at a
        // download that still exists, so repeated runs do not create a second record.
        if (!product.IsDownload || (product.DownloadId > 0 && await _downloadService.GetDownloadByIdAsync(product.DownloadId) != null))
        {
            return;
        }

        var fileName = json.StrAny(["visibleFileName", "fileName", "filename"]) ?? product.Name;
        // The record is a placeholder: it is marked URL-based with an empty URL and no binary.
        // Example: "guide.zip" gives Filename "guide" and Extension ".zip". When the JSON has no
        // file name, the product name is used instead.
        var download = new Download
        {
            DownloadGuid = Guid.NewGuid(),
            UseDownloadUrl = true,
            DownloadUrl = string.Empty,
            DownloadBinary = null,
            ContentType = json.Str("contentType") ?? "application/octet-stream",
            Filename = CommonHelper.EnsureMaximumLength(Path.GetFileNameWithoutExtension(fileName), 400),
            Extension = Path.GetExtension(fileName),
            IsNew = true
        };
        await _downloadService.InsertDownloadAsync(download);
        product.DownloadId = download.Id;
        // The map entry is keyed from the product key under the digital-good type and records the
        // product as parent.
        await _services.MapService.SaveAsync(context.StoreId,
            SquarespaceEntityType.DigitalGood, SquarespaceKey.For(SquarespaceEntityType.DigitalGood, SquarespaceKey.Id(productKey)), "Download",
            download.Id, runId: context.Run.Id, createdByPlugin: true, parentNopEntityId: product.Id, slug: fileName);

        // An unpublished product gets an extra reminder to set the file before publishing.
        await WarnAsync(context,
            $"The zip file for {product.Name}, {fileName}, will have to be uploaded manually from the Downloads store menu." +
                (product.Published ? string.Empty : " Make sure to set the file before publishing."),
            SquarespaceEntityType.DigitalGood, productKey, product.Id);
    }
}
