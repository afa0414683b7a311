// Stand-in of nopCommerce's category service (Nop.Services.Catalog): only the members the plug-in calls.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog;

/// <summary>Categories and the product-category mappings.</summary>
public interface ICategoryService
{
    Task<Category> GetCategoryByIdAsync(int categoryId);

    Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);

    Task InsertCategoryAsync(Category category);

    Task UpdateCategoryAsync(Category category);

    Task DeleteCategoryAsync(Category category);

    Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);

    Task InsertProductCategoryAsync(ProductCategory productCategory);

    Task UpdateProductCategoryAsync(ProductCategory productCategory);
}

public class CategoryService : ICategoryService
{
    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<ProductCategory> _productCategoryRepository;
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public CategoryService(IRepository<Category> categoryRepository,
        IRepository<ProductCategory> productCategoryRepository,
        IRepository<StoreMapping> storeMappingRepository)
    {
        _categoryRepository = categoryRepository;
        _productCategoryRepository = productCategoryRepository;
        _storeMappingRepository = storeMappingRepository;
    }

    public virtual Task<Category> GetCategoryByIdAsync(int categoryId) => _categoryRepository.GetByIdAsync(categoryId);

    /// <summary>The not deleted categories (published only unless showHidden), of the store when one is given.</summary>
    public virtual async Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false)
    {
        // Unlike nopCommerce's service, this stub applies no ACL (customer role) filtering and
        // does not sort the result into a category tree. The order is parent id, then display
        // order, then id, so a child need not come right after its parent.
        var query = _categoryRepository.Table.Where(c => !c.Deleted);
        if (!showHidden)
            query = query.Where(c => c.Published);
        if (storeId > 0)
        {
            var mapped = await _storeMappingRepository.Table
                .Where(sm => sm.EntityName == nameof(Category) && sm.StoreId == storeId)
                .Select(sm => sm.EntityId)
                .ToListAsync();
            query = query.Where(c => !c.LimitedToStores || mapped.Contains(c.Id));
        }

        return await query.OrderBy(c => c.ParentCategoryId).ThenBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToListAsync();
    }

    public virtual Task InsertCategoryAsync(Category category) => _categoryRepository.InsertAsync(category);

    public virtual Task UpdateCategoryAsync(Category category) => _categoryRepository.UpdateAsync(category);

    /// <summary>Categories are soft-deleted; their subcategories move to the top level.</summary>
    public virtual async Task DeleteCategoryAsync(Category category)
    {
        ArgumentNullException.ThrowIfNull(category);
        category.Deleted = true;
        await _categoryRepository.UpdateAsync(category);

        var children = await _categoryRepository.Table.Where(c => c.ParentCategoryId == category.Id).ToListAsync();
        foreach (var child in children)
            child.ParentCategoryId = 0;
        await _categoryRepository.UpdateAsync(children);
    }

    /// <summary>The product's category mappings; without showHidden only those of published, not deleted categories.</summary>
    public virtual async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false)
    {
        var mappings = await _productCategoryRepository.Table
            .Where(pc => pc.ProductId == productId)
            .OrderBy(pc => pc.DisplayOrder).ThenBy(pc => pc.Id)
            .ToListAsync();
        if (showHidden || mappings.Count == 0)
            return mappings;

        // Without showHidden, the stub checks only each category's Published and Deleted flags.
        // nopCommerce also drops mappings whose category is hidden from the current customer or
        // store by ACL or store mapping.
        var categoryIds = mappings.Select(pc => pc.CategoryId).Distinct().ToList();
        var visible = (await _categoryRepository.Table
            .Where(c => categoryIds.Contains(c.Id) && c.Published && !c.Deleted)
            .Select(c => c.Id)
            .ToListAsync()).ToHashSet();
        return mappings.Where(pc => visible.Contains(pc.CategoryId)).ToList();
    }

    public virtual Task InsertProductCategoryAsync(ProductCategory productCategory) => _productCategoryRepository.InsertAsync(productCategory);

    public virtual Task UpdateProductCategoryAsync(ProductCategory productCategory) => _productCategoryRepository.UpdateAsync(productCategory);
}
