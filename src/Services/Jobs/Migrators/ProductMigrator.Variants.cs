/*
 * Imports one product's Squarespace variants into nopCommerce attribute mappings, values and
 * combinations. Each variant's options are turned into a sorted list of (name, value) pairs.
 * Option names come from the product's declared variant attributes plus any extra names found on
 * the variants. The method gets or creates one dropdown mapping per name and one value per
 * distinct option value, records each in the map service, and deletes values that are no longer
 * offered and that no combination uses. Each variant then becomes a combination keyed by attribute
 * XML, with its price, SKU, stock, picture and single-option weight applied. Last, products the
 * plugin created have their missing variants removed.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>Imports Squarespace product options, variants, stock and pictures.</summary>
public partial class ProductMigrator : EntityMigratorBase
{
    /// <summary>Creates or updates option mappings, option values, variant combinations, prices, SKUs, stock and pictures of a product from Squarespace source records.</summary>
    private async Task ImportVariantsAsync(MigrationContext context, Product product, JsonElement json, string productId, IList<JsonElement> variants, IDictionary<string, int> pictures)
    {
        #region Import product

        var settings = context.Settings;
        var productMap = await _services.MapService.GetAsync(context.StoreId, SquarespaceKey.For(SquarespaceEntityType.Product, productId));

        // Without a map entry the product counts as not created by the plugin, so the variant
        // removal at the end never runs for it.
        var ownProduct = productMap?.CreatedByPlugin ?? false;

        #endregion

        #region Schema normalization

        // Holds one sorted list per variant, in the same order as variants, because the loop below
        // reads variantOptions[index] for variants[index]. Sorting by name and then by value,
        // ignoring case, makes the attribute XML order the same for equal selections.
        var variantOptions = variants.Select<JsonElement, IList<(string Name, string Value)>>(variant => GetCombinationAttributes(variant, product.IsGiftCard).OrderBy(attribute => attribute.Name, StringComparer.OrdinalIgnoreCase).ThenBy(attribute => attribute.Value, StringComparer.OrdinalIgnoreCase).ToList()).ToList();

        #endregion

        #region Get attribute names

        // Declared names come first and set the mapping display order. Names seen only on variants
        // are appended in first-seen order, ignoring case: declared ["Size"] with variant names
        // "size" and "Color" gives ["Size", "Color"].
        var attributeNames = SquarespaceJson.Strings(json, "variantAttributes").Select(HtmlHelper.SingleLine).ToList();
        foreach (var name in variantOptions.SelectMany(attributes => attributes).Select(attribute => attribute.Name))
        {
            if (!attributeNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                attributeNames.Add(name);
            }
        }

        #endregion

        #region Get all product attribute mappings, combinations and based on product

        // Mappings inserted below are added to this list, so a later name that resolves to the
        // same attribute reuses the mapping instead of inserting a second one.
        var existingMappings = (await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id)).ToList();
        var existingCombinations = (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id)).ToList();
        // Case-insensitive, so each variant's option names find their mapping whatever their
        // casing.
        var mappingsByName = new Dictionary<string, ProductAttributeMapping>(StringComparer.OrdinalIgnoreCase);
        // The value part of the key is always lowercased, both here and at lookup, so the match
        // ignores case.
        var valuesByMapping = new Dictionary<(int mappingId, string value), ProductAttributeValue>();
        var displayOrder = 0;

        #endregion

        #region Get or create attribute mapping and corresponding values from name and variant option values

        // displayOrder rises only for names that have values, so skipped names leave no gaps in
        // the order.
        foreach (var attributeName in attributeNames.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            #region Get or create attribute mapping with corresponding values from name and variant option values

            var valueNames = variantOptions.SelectMany(attributes => attributes).Where(attribute => attribute.Name.Equals(attributeName, StringComparison.OrdinalIgnoreCase)).Select(attribute => attribute.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A declared name that no variant uses gets no mapping.
            if (!valueNames.Any())
            {
                continue;
            }

            var attribute = await GetProductAttributeAsync(context, attributeName);
            // Matches an existing mapping by attribute id, and leaves its control type, required
            // flag and display order unchanged.
            var productAttributeMapping = existingMappings.FirstOrDefault(mapping => mapping.ProductAttributeId == attribute.Id);
            if (productAttributeMapping == null)
            {
                productAttributeMapping = new ProductAttributeMapping
                {
                    ProductId = product.Id,
                    ProductAttributeId = attribute.Id,
                    AttributeControlType = AttributeControlType.DropdownList,
                    IsRequired = true,
                    DisplayOrder = displayOrder
                };

                await _productAttributeService.InsertProductAttributeMappingAsync(productAttributeMapping);
                existingMappings.Add(productAttributeMapping);
            }

            mappingsByName[attributeName] = productAttributeMapping;
            var optionKey = SquarespaceKey.Slugify(attributeName);
            // Saved on every run, even for an existing mapping, so the map entry carries the
            // current run id.
            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.ProductOption, SquarespaceKey.ForOption(productId, optionKey), nameof(ProductAttribute), productAttributeMapping.Id, context.Run.Id, true, attributeName, product.Id);
            var existingValues = (await _productAttributeService.GetProductAttributeValuesAsync(productAttributeMapping.Id)).ToList();
            var valueDisplayOrder = 0;
            foreach (var valueName in valueNames)
            {
                // Compares names ignoring case, and an existing value keeps its stored casing.
                var value = existingValues.FirstOrDefault(value => value.Name.Equals(valueName, StringComparison.OrdinalIgnoreCase));
                if (value == null)
                {
                    // New values take their position in valueNames as their display order.
                    value = new ProductAttributeValue
                    {
                        ProductAttributeMappingId = productAttributeMapping.Id,
                        AttributeValueType = AttributeValueType.Simple,
                        Name = CommonHelper.EnsureMaximumLength(valueName, 400),
                        DisplayOrder = valueDisplayOrder,
                        IsPreSelected = false
                    };

                    await _productAttributeService.InsertProductAttributeValueAsync(value);
                    existingValues.Add(value);
                }

                // Uses the untruncated name lowercased, which is the same key the variant loop
                // builds.
                valuesByMapping[(productAttributeMapping.Id, valueName.ToLowerInvariant())] = value;
                await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.ProductOptionValue, SquarespaceKey.ForOptionValue(productId, optionKey, SquarespaceKey.Slugify(valueName)), "pav", value.Id, context.Run.Id, true, null, productAttributeMapping.Id);
                valueDisplayOrder++;
            }

            var current = valueNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A value that is no longer offered is kept while any combination loaded at the start
            // still references its id under this mapping. Only values that no combination uses are
            // deleted.
            foreach (var stale in existingValues.Where(value => !current.Contains(value.Name)).ToList())
            {
                if (existingCombinations.Any(combination => _productAttributeParser.ParseValues(combination.AttributesXml, productAttributeMapping.Id).Contains(stale.Id.ToString(CultureInfo.InvariantCulture))))
                {
                    continue;
                }

                await _productAttributeService.DeleteProductAttributeValueAsync(stale);
                existingValues.Remove(stale);
                // The map entry is found by the nop id together with the same entity name used
                // when it was saved.
                var staleMapping = await _services.MapService.GetByNopIdAsync(context.StoreId, SquarespaceEntityType.ProductOptionValue, stale.Id, "pav");
                if (staleMapping != null)
                {
                    await _services.MapService.DeleteAsync(staleMapping);
                }
            }

            displayOrder++;

            #endregion
        }

        #endregion

        #region Weight adjustments only for exactly one variant option

        // Weight is written onto attribute values only when exactly one option is mapped. With
        // several options, each value is shared by many combinations.
        var singleOption = mappingsByName.Count == 1;

        #endregion

        #region Process each variant and look for pictures

        // Collects every combination written in this run for the removal step at the end.
        var touchedCombinationIds = new HashSet<int>();

        for (var index = 0; index < variants.Count; index++)
        {
            var variant = variants[index];

            var variantId = SquarespaceJson.Str(variant, "id")!;
            var variantKey = SquarespaceKey.For(SquarespaceEntityType.ProductVariant, variantId);

            // A heartbeat is sent only once the interval has passed, which keeps long variant
            // loops from flooding the run record.
            if (DateTime.UtcNow - context.LastHeartbeatUtc > SquarespaceMigrationDefaults.HeartbeatInterval)
            {
                await HeartbeatAsync(context);
            }

            var attributesXml = string.Empty;
            ProductAttributeValue attributeValue = null;
            var complete = true;
            // attributeValue ends as the last resolved value, which is the only value when there
            // is one option.
            foreach (var (attributeName, attributeValueName) in variantOptions[index])
            {
                if (!mappingsByName.TryGetValue(attributeName, out var mapping) || !valuesByMapping.TryGetValue((mapping.Id, attributeValueName.ToLowerInvariant()), out var value))
                {
                    complete = false;
                    continue;
                }

                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml, mapping, value.Id.ToString(CultureInfo.InvariantCulture));
                attributeValue = value;
            }

            // Skips a variant if any pair fails to resolve, or if it has no options at all,
            // because both cases leave no usable XML.
            if (!complete || string.IsNullOrEmpty(attributesXml))
            {
                await WarnAsync(context, $"Variant '{SquarespaceJson.Str(variant, "sku") ?? variantId}' on product '{product.Name}' has no complete Squarespace option selection supported by nopCommerce, so it was skipped.", SquarespaceEntityType.ProductVariant, variantKey, product.Id);
                continue;
            }

            // Gift cards always count as in stock. Example: not unlimited, has stock, quantity 5
            // gives allow=false and stock 5. Unlimited stock, or no stock tracking, gives
            // allow=true and stock 0.
            var hasStock = HasStock(variant) || product.IsGiftCard;

            var allowOutOfStockOrders = SquarespaceJson.Bool(variant, "stock.unlimited", false) || product.IsGiftCard || !hasStock;

            var stockQuantity = allowOutOfStockOrders ? 0 : (SquarespaceJson.Int(variant, "stock.quantity") ?? 0);

            // Stock changes use StockQuantityHistory, so retain the previously imported quantity for adjustments.
            var variantMap = await _services.MapService.GetAsync(context.StoreId, variantKey);
            // The combination recorded in the map is used only if it belongs to this product's
            // loaded combinations. Otherwise the combination is looked up by its attribute XML.
            var combination = variantMap?.NopEntityName == nameof(ProductAttributeCombination) ? existingCombinations.FirstOrDefault(c => c.Id == variantMap.NopEntityId) : null;
            combination ??= await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);

            var isNew = combination == null;
            // Read before any change, so the history delta below compares against the stored
            // quantity. A new combination starts from 0.
            var previousStock = combination?.StockQuantity ?? 0;

            combination ??= new ProductAttributeCombination
            {
                ProductId = product.Id
            };

            // The XML is rewritten even on a reused combination, so it follows any change to the
            // options.
            combination.AttributesXml = attributesXml;
            combination.Sku = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(SquarespaceJson.Str(variant, "sku")), 400);
            combination.Gtin = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(SquarespaceJson.StrAny(variant, "gtin", "upc-or-upca", "gtin-or-upc")), 400);
            combination.ManufacturerPartNumber = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(SquarespaceJson.Str(variant, "mpn")), 400) ?? string.Empty;
            // Without a pricing node, a default JsonElement is passed to GetPrice.
            combination.OverriddenPrice = GetPrice(SquarespaceJson.Get(variant, "pricing") ?? default).Price;

            // An existing combination whose variant has no stock tracking keeps its current
            // quantity and out-of-stock flag.
            if (isNew || hasStock)
            {
                combination.StockQuantity = stockQuantity;
                combination.AllowOutOfStockOrders = allowOutOfStockOrders;
            }

            combination.NotifyAdminForQuantityBelow = 1;
            combination.MinStockQuantity = 0;

            if (isNew)
            {
                await _productAttributeService.InsertProductAttributeCombinationAsync(combination);
                existingCombinations.Add(combination);
            }
            else
            {
                await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
            }

            touchedCombinationIds.Add(combination.Id);

            // A history entry is added only when stock is tracked, the quantity changed and the
            // product manages stock by attributes. Example: previous 3 and new 5 records +2 with a
            // resulting quantity of 5.
            if (!allowOutOfStockOrders && stockQuantity != previousStock && product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
            {
                await _productService.AddStockQuantityHistoryEntryAsync(product, stockQuantity - previousStock, stockQuantity, 0, "Squarespace migration", combination.Id);
            }

            // Takes the first of the image id or asset URL fields that is present. A picture is
            // linked only if it was imported into pictures under that key, and the same picture is
            // never linked twice.
            var path = SquarespaceJson.StrAny(variant, "image.id", "assetUrl", "fullAssetUrl", "asset-url");
            if (settings.ImportVariantImagesAsCombinationPictures && !string.IsNullOrEmpty(path) && pictures.TryGetValue(GetImageKey(productId, path), out var pictureId))
            {
                var pictureMappings = await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id);
                if (!pictureMappings.Any(mapping => mapping.PictureId == pictureId))
                {
                    await _productAttributeService.InsertProductAttributeCombinationPictureAsync(new ProductAttributeCombinationPicture
                    {
                        ProductAttributeCombinationId = combination.Id,
                        PictureId = pictureId
                    });
                }
            }

            if (singleOption && attributeValue != null)
            {
                // The adjustment is the variant weight minus the product base weight: 1.5 against
                // 1.0 gives 0.5. It is saved only when it differs from the stored one.
                var weightAdjustment = await GetWeightAsync(context, variant) - product.Weight;
                if (attributeValue.WeightAdjustment != weightAdjustment)
                {
                    attributeValue.WeightAdjustment = weightAdjustment;
                    await _productAttributeService.UpdateProductAttributeValueAsync(attributeValue);
                }
            }

            // This snapshot of SKU, price and the out-of-stock flag (stored as "inventory") is
            // saved with the variant's map entry.
            var combinationJson = new JsonObject
            {
                ["sku"] = SquarespaceJson.Str(variant, "sku")
            };

            combinationJson["price"] = GetPrice(SquarespaceJson.Get(variant, "pricing") ?? default).Price;
            combinationJson["inventory"] = allowOutOfStockOrders;

            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.ProductVariant, variantKey, nameof(ProductAttributeCombination), combination.Id, context.Run.Id, true, null, product.Id, null, null, combinationJson.ToJsonString());
        }

        #endregion

        #region Remove variant combination if they are not part of the API anymore

        // Only products created by the migration have their missing variants removed.
        if (ownProduct)
        {
            // Passes the staging keys of every variant in the feed, including those skipped above,
            // along with the combinations written and the mappings used in this run.
            await RemoveDeletedVariantsAsync(context, product, variants.Select(variant => SquarespaceKey.StagingKey(SquarespaceKey.For(SquarespaceEntityType.ProductVariant, SquarespaceJson.Str(variant, "id")!))).ToHashSet(StringComparer.Ordinal), touchedCombinationIds, mappingsByName.Values.Select(mapping => mapping.Id).ToHashSet());
        }

        #endregion
    }
}
