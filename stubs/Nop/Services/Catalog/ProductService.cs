// Stand-in of nopCommerce's product service (Nop.Services.Catalog): only the members the plug-in calls.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Catalog;

/// <summary>Products, their pictures, stock history and discount mappings.</summary>
public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    Task<Product> GetProductBySkuAsync(string sku);

    Task InsertProductAsync(Product product);

    Task UpdateProductAsync(Product product);

    Task DeleteProductAsync(Product product);

    Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId);

    Task InsertProductPictureAsync(ProductPicture productPicture);

    Task UpdateProductPictureAsync(ProductPicture productPicture);

    Task DeleteProductPictureAsync(ProductPicture productPicture);

    Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
        int warehouseId = 0, string message = "", int? combinationId = null);

    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");

    Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId);

    Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping);
}

public class ProductService : IProductService
{
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductPicture> _productPictureRepository;
    protected readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;
    protected readonly IRepository<DiscountProductMapping> _discountProductMappingRepository;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;

    public ProductService(IRepository<Product> productRepository,
        IRepository<ProductPicture> productPictureRepository,
        IRepository<StockQuantityHistory> stockQuantityHistoryRepository,
        IRepository<DiscountProductMapping> discountProductMappingRepository,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService)
    {
        _productRepository = productRepository;
        _productPictureRepository = productPictureRepository;
        _stockQuantityHistoryRepository = stockQuantityHistoryRepository;
        _discountProductMappingRepository = discountProductMappingRepository;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
    }

    public virtual Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

    /// <summary>The first not deleted product with this SKU.</summary>
    public virtual async Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;
        sku = sku.Trim();
        return await _productRepository.Table
            .Where(p => !p.Deleted && p.Sku == sku)
            .OrderBy(p => p.Id)
            .FirstOrDefaultAsync();
    }

    public virtual Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);

    public virtual Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);

    /// <summary>Products are soft-deleted: the row stays with Deleted set.</summary>
    public virtual async Task DeleteProductAsync(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        product.Deleted = true;
        await _productRepository.UpdateAsync(product);
    }

    public virtual async Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId) =>
        await _productPictureRepository.Table
            .Where(pp => pp.ProductId == productId)
            .OrderBy(pp => pp.DisplayOrder).ThenBy(pp => pp.Id)
            .ToListAsync();

    public virtual Task InsertProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.InsertAsync(productPicture);

    public virtual Task UpdateProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.UpdateAsync(productPicture);

    public virtual Task DeleteProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.DeleteAsync(productPicture);

    /// <summary>Records a stock change of the product (or of one of its attribute combinations).</summary>
    public virtual async Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
        int warehouseId = 0, string message = "", int? combinationId = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        if (quantityAdjustment == 0)
            return;

        await _stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
        {
            ProductId = product.Id,
            CombinationId = combinationId,
            WarehouseId = warehouseId,
            QuantityAdjustment = quantityAdjustment,
            StockQuantity = stockQuantity,
            Message = message,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>Changes the stock as the product's inventory method says: on the product or on the combination the attributes select.</summary>
    public virtual async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        ArgumentNullException.ThrowIfNull(product);
        if (quantityToChange == 0)
            return;

        // This stub only changes the stock number and writes a history row. nopCommerce's
        // AdjustInventoryAsync does more: with UseMultipleWarehouses it reserves or releases stock
        // in the product's warehouses instead of changing StockQuantity, it then applies the
        // product's low-stock activity and sends the low-stock notification, and for attribute
        // combinations it also adjusts products that the selected attribute values are linked to.
        switch (product.ManageInventoryMethod)
        {
            case ManageInventoryMethod.ManageStock:
                product.StockQuantity += quantityToChange;
                await UpdateProductAsync(product);
                await AddStockQuantityHistoryEntryAsync(product, quantityToChange, product.StockQuantity, product.WarehouseId, message);
                break;

            case ManageInventoryMethod.ManageStockByAttributes:
                var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
                if (combination == null)
                    return;
                combination.StockQuantity += quantityToChange;
                await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                await AddStockQuantityHistoryEntryAsync(product, quantityToChange, combination.StockQuantity, 0, message, combination.Id);
                break;
        }
    }

    public virtual async Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId) =>
        await _discountProductMappingRepository.Table
            .FirstOrDefaultAsync(m => m.EntityId == productId && m.DiscountId == discountId);

    public virtual Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping) =>
        _discountProductMappingRepository.InsertAsync(discountProductMapping);
}
