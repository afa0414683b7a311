using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Inventory step - stages the Squarespace inventory entry of each variant, then
/// matches each entry to its imported product and updates stock quantity and stock
/// management. Variants imported as attribute combinations update combination stock;
/// all other entries update the product's own stock.
/// </summary>
public class InventoryMigrator(
    MigrationServices services,
    IProductAttributeService productAttributeService,
    IProductService productService) : EntityMigratorBase(services)
{
    protected readonly IProductAttributeService _productAttributeService = productAttributeService;
    protected readonly IProductService _productService = productService;

    /// <summary>
    /// Matches one staged inventory entry to the product its counts apply to,
    /// then updates the stock quantity and the stock management setting.
    /// </summary>
    protected async Task<LoadResult> LoadItemAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var variantId = SquarespaceJson.Str(json, "variantId") ?? SquarespaceKey.Id(row.SourceKey);
        var map = await _services.MapService.GetAsync(context.StoreId, SquarespaceKey.For(SquarespaceEntityType.ProductVariant, variantId));
        if (map == null)
        {
            // The variant was never imported: count it for the warning after loading.
            context.Bag[SquarespaceMigrationDefaults.BagMissingProductCounts] = context.Bag.TryGetValue(SquarespaceMigrationDefaults.BagMissingProductCounts, out var cached) && cached is int missing ? missing + 1 : 1;
            return LoadResult.Skipped("product not imported");
        }

        var product = await _productService.GetProductByIdAsync(map.ParentNopEntityId > 0 ? map.ParentNopEntityId : map.NopEntityId);
        if (product == null || product.Deleted)
        {
            return LoadResult.Skipped("product not imported");
        }

        if (product.IsGiftCard || product.IsDownload)
        {
            return LoadResult.Skipped("not stock-tracked", product.Id);
        }

        var unlimited = SquarespaceJson.Bool(json, "isUnlimited", false);
        var quantity = unlimited ? 0 : (SquarespaceJson.Int(json, "quantity") ?? 0);

        // A variant imported as an attribute combination keeps its count on the combination.
        if (map.NopEntityName == SquarespaceMigrationDefaults.ProductAttributeCombinationEntityName)
        {
            var combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(map.NopEntityId);
            if (combination == null || combination.ProductId != product.Id)
            {
                return LoadResult.Skipped("variant not imported", product.Id);
            }

            var changed = false;
            if (!unlimited && product.ManageInventoryMethod == ManageInventoryMethod.DontManageStock)
            {
                product.ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes;
                await _productService.UpdateProductAsync(product);
                changed = true;
            }

            if (combination.StockQuantity != quantity || combination.AllowOutOfStockOrders != unlimited)
            {
                var old = combination.StockQuantity;
                combination.StockQuantity = quantity;
                combination.AllowOutOfStockOrders = unlimited;
                await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                // Record the change in the stock history when stock is managed by attributes.
                if (old != quantity && product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
                {
                    await _productService.AddStockQuantityHistoryEntryAsync(product, quantity - old, quantity, 0,
                        SquarespaceMigrationDefaults.StockHistoryMessage, combination.Id);
                }

                changed = true;
            }

            return changed ? LoadResult.Updated(product.Id) : LoadResult.Skipped("already current", product.Id);
        }

        // Product-level counts: unlimited stock turns stock management off, a counted
        // quantity turns it on.
        var method = unlimited ? ManageInventoryMethod.DontManageStock : ManageInventoryMethod.ManageStock;
        if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes ||
            (product.ManageInventoryMethod == method && (unlimited || product.StockQuantity == quantity)))
        {
            return LoadResult.Skipped("already current", product.Id);
        }

        var oldStock = product.StockQuantity;
        product.ManageInventoryMethod = method;
        if (!unlimited)
        {
            product.StockQuantity = quantity;
        }

        await _productService.UpdateProductAsync(product);
        if (!unlimited && oldStock != quantity)
        {
            await _productService.AddStockQuantityHistoryEntryAsync(product, quantity - oldStock, quantity,
                product.WarehouseId, SquarespaceMigrationDefaults.StockHistoryMessage);
        }

        return LoadResult.Updated(product.Id);
    }

    #region EntityMigratorBase

    public override MigrationStepType StepType => MigrationStepType.Inventory;

    public override async Task ExtractAsync(MigrationContext context)
    {
        if (MigrationRunService.HasStep(context.Run, MigrationStepType.Products))
        {
            throw new MigrationStepSkippedException("Inventory step requires the Products step");
        }

        await BeginExtractAsync(context);

        var count = await ExtractPagedAsync(context, SquarespaceEndpoints.Inventory, null,
            SquarespaceEndpoints.InventoryList,
            (item, position) => Task.FromResult<IList<MigrationStaging>>(
                string.IsNullOrEmpty(SquarespaceJson.Str(item, "variantId"))
                    ? []
                    : [NewRow(context, SquarespaceEntityType.InventoryItem, SquarespaceKey.For(SquarespaceEntityType.ProductVariant, SquarespaceJson.Str(item, "variantId")!), null, position, item.GetRawText())]));

        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Preload the variant maps the entries are matched against.
        await _services.MapService.PreloadAsync(context.StoreId, SquarespaceEntityType.ProductVariant);

        await LoadRootsAsync(context, [SquarespaceEntityType.InventoryItem], SquarespaceMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadItemAsync(context, row, json));
    }

    /// <summary>
    /// Records the counts that could not be matched because their product was never imported.
    /// </summary>
    public override async Task PostLoadAsync(MigrationContext context)
    {
        if (context.Bag.TryGetValue(SquarespaceMigrationDefaults.BagMissingProductCounts, out var cached) && cached is int count && count > 0)
        {
            await LogAsync(context, MigrationLogLevel.Warning,
                $"{count} source inventory entries belong to products that were not imported (e.g. gift cards or downloads) and were skipped.");
        }
    }

    #endregion
}
