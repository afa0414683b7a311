/*
 * Loads one staged Squarespace product row into nopCommerce. It applies the store's type and
 * visibility filters, finds the product through the migration map or by matching an existing
 * product, then fills and saves it. After that it attaches the slug, download, pictures, stock or
 * variant combinations, tags, categories and store mapping. A new product's map entry is saved
 * twice: first with an empty content hash right after insert, then with the real hash at the end.
 * A run that stops between the two saves is therefore seen next time as incomplete and its fields
 * are filled again.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>Migrates Squarespace <c>product</c> wrappers into nopCommerce products.</summary>
public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task<LoadResult> LoadProductAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        // The product id comes from the JSON, or from the staging row's source key when the JSON
        // has none.
        var productId = SquarespaceJson.Str(json, "id") ?? SquarespaceKey.Id(row.SourceKey);
        var type = GetProductType(json);
        var name = HtmlHelper.SingleLine(SquarespaceJson.Str(json, "name")) ?? row.SourceKey;

        // Type filters run before anything is written, so a disabled type leaves no records
        // behind.
        switch (type)
        {
            case "SERVICE" when !settings.ImportServiceProducts:
                return LoadResult.Skipped("Service products are disabled for this store.");
            case "GIFT_CARD" when !settings.ImportGiftCardProducts:
                return LoadResult.Skipped("Gift-card products are disabled for this store.");
            case "DIGITAL" when !settings.ImportDownloadProducts:
                return LoadResult.Skipped("Download products are disabled for this store.");
        }

        if (!SquarespaceJson.Bool(json, "isVisible", true) && !settings.ImportHiddenProducts)
            return LoadResult.Skipped("Hidden products are disabled for this store.");

        // Unknown types still import as physical products; the warning is logged once per type
        // name.
        if (type is not ("PHYSICAL" or "SERVICE" or "GIFT_CARD" or "DIGITAL"))
            await WarnOnceAsync(context, "Unsupported product type " + type,
                "Product type " + type + " was imported as a physical product because nopCommerce does not have a native equivalent.");

        // Non-object array entries are dropped, so the variant count below only counts real
        // variants.
        var variants = SquarespaceJson.Nodes(json, "variants").Where(variant => variant.ValueKind == JsonValueKind.Object).ToList();
        var images = SquarespaceJson.Nodes(json, "images").Where(image => image.ValueKind == JsonValueKind.Object).ToList();
        var slug = GetProductSlug(json);
        var sourcePath = GetSourcePath(context, SquarespaceJson.Str(json, "url"));
        var modifiedOn = SquarespaceJson.Date(json, "modifiedOn");
        // The hash of the raw staged JSON is passed to ShouldUpdate and stored at the end.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var existingMap = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var product = existingMap is null ? null : await _productService.GetProductByIdAsync(existingMap.NopEntityId);
        // A mapped product that was soft-deleted is treated as missing. Because its map still
        // exists, no existing product is searched for, and a new one is created.
        if (product?.Deleted == true)
            product = null;
        if (product is not null && !ShouldUpdate(context, existingMap, modifiedOn, hash))
            return LoadResult.Skipped(entityId: product.Id);

        // An empty stored hash marks a row whose earlier load stopped after the first map save;
        // such a product is refilled as if new.
        var completing = product is not null && string.IsNullOrEmpty(existingMap!.ContentHash);
        if (completing)
            await LogAsync(context, MigrationLogLevel.Info, "Completing import of \"" + name + "\" that had no content fingerprint.", null, SquarespaceEntityType.Product, row.SourceKey, product!.Id);

        // Ownership comes from the map. Without a map it defaults to true, becomes false only when
        // an existing nopCommerce product is linked, and is forced back to true for new products.
        var createdByPlugin = existingMap?.CreatedByPlugin ?? true;
        if (product is null && existingMap is null)
        {
            // Matching by SKU or slug is tried only when the source key has never been mapped.
            product = await FindExistingProductAsync(context, row.SourceKey, slug, variants);
            if (product is not null)
            {
                createdByPlugin = false;
                await LogAsync(context, MigrationLogLevel.Info, "Linked Squarespace product \"" + name + "\" to existing nopCommerce product \"" + product.Name,
                    null, SquarespaceEntityType.Product, row.SourceKey, product.Id);
            }
        }

        var isNew = product is null;
        if (isNew)
            createdByPlugin = true;
        product ??= new Product();

        await FillProductAsync(context, product, json, type, variants, isNew || completing);
        if (isNew)
        {
            await _productService.InsertProductAsync(product);
            // The early map save records the new id, with an empty hash, before the dependent
            // saves below can fail.
            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Product, row.SourceKey, UrlRecordEntityName, product.Id,
                context.Run.Id, createdByPlugin, slug ?? string.Empty, contentHash: string.Empty, sourcePath: sourcePath);
        }
        else
            await _productService.UpdateProductAsync(product);

        // The slug is rewritten for new or completed products, when the overwrite setting is on,
        // or when the product has no active slug.
        if (isNew || completing || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(product.Id, UrlRecordEntityName)))
            await _services.SlugHelper.EnsureSlugAsync(product, slug, product.Name);
        if (!string.IsNullOrEmpty(product.Sku))
        {
            var bySku = await _productService.GetProductBySkuAsync(product.Sku);
            // A duplicate SKU only raises a warning; both products keep it.
            if (bySku is not null && bySku.Id != product.Id)
                await WarnAsync(context, $"SKU {product.Sku} for \"{product.Name}\" is already used by \"{bySku.Name}\" (ID {bySku.Id}); the duplicate value was kept.", entityType: SquarespaceEntityType.Product, sourceKey: row.SourceKey, nopEntityId: product.Id);
        }
        await SaveDownloadAsync(context, product, json, row.SourceKey);
        var pictures = await SaveImagesAsync(context, product, productId, images);
        if (variants.Count <= 1)
        {
            // Stock is rewritten unless this is an update whose single variant has no stock
            // object.
            if (isNew || completing || !variants.Any() || HasStock(variants[0]))
                await SaveSingleStockAsync(product, variants.FirstOrDefault());
            // For a plugin-owned product, the empty keep-sets make this delete every mapped
            // combination and option left over from an earlier multi-variant version.
            if (!isNew && createdByPlugin)
                await RemoveDeletedVariantsAsync(context, product, new HashSet<string>(), new HashSet<int>(), new HashSet<int>());
            // The single variant is mapped to the product itself, with its SKU, price and
            // unlimited flag kept in the map's JSON.
            if (variants.Any())
                await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.ProductVariant,
                    SquarespaceKey.For(SquarespaceEntityType.ProductVariant, SquarespaceJson.Str(variants[0], "id")), UrlRecordEntityName,
                    product.Id, context.Run.Id, createdByPlugin, parentNopEntityId: product.Id,
                    extraJson: new JsonObject
                    {
                        ["sku"] = SquarespaceJson.Str(variants[0], "sku"),
                        ["price"] = product.Price,
                        ["unlimited"] = SquarespaceJson.Bool(variants[0], "stock.unlimited")
                    }.ToJsonString());
        }
        else
        {
            await ImportVariantsAsync(context, product, json, productId, variants, pictures);
            // Stock for multi-variant products lives on the combinations, so the product's own
            // quantity is zeroed.
            product.StockQuantity = 0;
        }
        // This second update saves fields changed after the first save, such as DownloadId and
        // StockQuantity.
        await _productService.UpdateProductAsync(product);

        if (settings.ImportTags)
        {
            var tags = SquarespaceJson.Strings(json, "tags").Select(tag => CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(tag), 400))
                .Where(tag => !string.IsNullOrWhiteSpace(tag)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // A new product with no tags is left alone, while an existing one still goes through,
            // so empty source tags clear its tags. A linked product keeps its current tags and
            // gains the source tags, with duplicates removed case-insensitively.
            if (tags.Any() || !isNew)
            {
                if (!createdByPlugin)
                    tags = (await _productTagService.GetAllProductTagsByProductIdAsync(product.Id)).Select(tag => tag.Name).Concat(tags).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                await _productTagService.UpdateProductTagsAsync(product, tags);
            }
        }

        // The optional CSV entry is looked up by product id, store-page slug and product slug, and
        // supplies extra categories.
        var csvProduct = context.Csv?.Find(productId, GetStorePageSlugFromUrl(SquarespaceJson.Str(json, "url")), slug);
        await SaveCategoriesAsync(context, product, json, csvProduct);
        await SaveStoreMappingAsync(context, product);

        // The final map save stores the real hash and modification date, which marks the import as
        // complete.
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Product, row.SourceKey, UrlRecordEntityName, product.Id,
            context.Run.Id, createdByPlugin, slug ?? string.Empty, sourceModifiedUtc: modifiedOn, contentHash: hash,
            extraJson: new JsonObject { ["type"] = type, ["squarespaceId"] = SquarespaceJson.Str(json, "squarespaceId"), ["urlId"] = SquarespaceJson.Str(json, "url") }.ToJsonString(), sourcePath: sourcePath);
        // A completed leftover row is reported as inserted.
        return isNew || completing ? LoadResult.Inserted(product.Id) : LoadResult.Updated(product.Id);
    }
}
