// Stand-in of nopCommerce's product attribute service (Nop.Services.Catalog): only the members the plug-in calls.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

/// <summary>Product attributes, their mappings onto products, values and attribute combinations.</summary>
public interface IProductAttributeService
{
    Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(string name = null, int pageIndex = 0, int pageSize = int.MaxValue);

    Task InsertProductAttributeAsync(ProductAttribute productAttribute);

    Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId);

    Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);

    Task DeleteProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);

    Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId);

    Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue);

    Task UpdateProductAttributeValueAsync(ProductAttributeValue productAttributeValue);

    Task DeleteProductAttributeValueAsync(ProductAttributeValue productAttributeValue);

    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);

    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);

    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);

    Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination);

    Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);

    Task DeleteProductAttributeCombinationAsync(ProductAttributeCombination combination);

    Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId);

    Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture combinationPicture);
}

public class ProductAttributeService : IProductAttributeService
{
    protected readonly IRepository<ProductAttribute> _productAttributeRepository;
    protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
    protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;
    protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
    protected readonly IRepository<ProductAttributeCombinationPicture> _productAttributeCombinationPictureRepository;
    protected readonly IRepository<Product> _productRepository;

    public ProductAttributeService(IRepository<ProductAttribute> productAttributeRepository,
        IRepository<ProductAttributeMapping> productAttributeMappingRepository,
        IRepository<ProductAttributeValue> productAttributeValueRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        IRepository<ProductAttributeCombinationPicture> productAttributeCombinationPictureRepository,
        IRepository<Product> productRepository)
    {
        _productAttributeRepository = productAttributeRepository;
        _productAttributeMappingRepository = productAttributeMappingRepository;
        _productAttributeValueRepository = productAttributeValueRepository;
        _productAttributeCombinationRepository = productAttributeCombinationRepository;
        _productAttributeCombinationPictureRepository = productAttributeCombinationPictureRepository;
        _productRepository = productRepository;
    }

    #region Product attributes

    /// <summary>A page of the attributes ordered by name; only those with this name when one is given.</summary>
    public virtual async Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(string name = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _productAttributeRepository.Table;
        if (!string.IsNullOrWhiteSpace(name))
        {
            var lowered = name.Trim().ToLower();
            query = query.Where(pa => pa.Name.ToLower() == lowered);
        }

        return await query.OrderBy(pa => pa.Name).ThenBy(pa => pa.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual Task InsertProductAttributeAsync(ProductAttribute productAttribute) => _productAttributeRepository.InsertAsync(productAttribute);

    #endregion

    #region Mappings and values

    public virtual async Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId) =>
        await _productAttributeMappingRepository.Table
            .Where(pam => pam.ProductId == productId)
            .OrderBy(pam => pam.DisplayOrder).ThenBy(pam => pam.Id)
            .ToListAsync();

    public virtual Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping) =>
        _productAttributeMappingRepository.InsertAsync(productAttributeMapping);

    /// <summary>Deletes the mapping and, with it, its values.</summary>
    public virtual async Task DeleteProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping)
    {
        ArgumentNullException.ThrowIfNull(productAttributeMapping);
        await _productAttributeValueRepository.DeleteAsync(pav => pav.ProductAttributeMappingId == productAttributeMapping.Id);
        await _productAttributeMappingRepository.DeleteAsync(productAttributeMapping);
    }

    public virtual async Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId) =>
        await _productAttributeValueRepository.Table
            .Where(pav => pav.ProductAttributeMappingId == productAttributeMappingId)
            .OrderBy(pav => pav.DisplayOrder).ThenBy(pav => pav.Id)
            .ToListAsync();

    public virtual Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue) =>
        _productAttributeValueRepository.InsertAsync(productAttributeValue);

    public virtual Task UpdateProductAttributeValueAsync(ProductAttributeValue productAttributeValue) =>
        _productAttributeValueRepository.UpdateAsync(productAttributeValue);

    public virtual Task DeleteProductAttributeValueAsync(ProductAttributeValue productAttributeValue) =>
        _productAttributeValueRepository.DeleteAsync(productAttributeValue);

    #endregion

    #region Combinations

    public virtual async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId)
    {
        if (productId == 0)
            return new List<ProductAttributeCombination>();
        // The stub reads the table on every call, while nopCommerce's service serves this list
        // from its static cache.
        return await _productAttributeCombinationRepository.Table
            .Where(c => c.ProductId == productId)
            .OrderBy(c => c.Id)
            .ToListAsync();
    }

    public virtual Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
        _productAttributeCombinationRepository.GetByIdAsync(productAttributeCombinationId);

    /// <summary>The first combination with this SKU whose product is not deleted.</summary>
    public virtual async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;
        sku = sku.Trim();
        var combinations = await _productAttributeCombinationRepository.Table
            .Where(c => c.Sku == sku)
            .OrderBy(c => c.Id)
            .ToListAsync();
        foreach (var combination in combinations)
        {
            var product = await _productRepository.GetByIdAsync(combination.ProductId);
            if (product != null && !product.Deleted)
                return combination;
        }

        return null;
    }

    public virtual Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination) =>
        _productAttributeCombinationRepository.InsertAsync(combination);

    public virtual Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) =>
        _productAttributeCombinationRepository.UpdateAsync(combination);

    /// <summary>Deletes the combination and, with it, its picture links.</summary>
    public virtual async Task DeleteProductAttributeCombinationAsync(ProductAttributeCombination combination)
    {
        ArgumentNullException.ThrowIfNull(combination);
        await _productAttributeCombinationPictureRepository.DeleteAsync(p => p.ProductAttributeCombinationId == combination.Id);
        await _productAttributeCombinationRepository.DeleteAsync(combination);
    }

    public virtual async Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId) =>
        await _productAttributeCombinationPictureRepository.Table
            .Where(p => p.ProductAttributeCombinationId == combinationId)
            .OrderBy(p => p.Id)
            .ToListAsync();

    public virtual Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture combinationPicture) =>
        _productAttributeCombinationPictureRepository.InsertAsync(combinationPicture);

    #endregion
}
