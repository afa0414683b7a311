// Stand-in of nopCommerce's product and category template services (Nop.Services.Catalog): only the members the plug-in calls.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

/// <summary>Product templates.</summary>
public interface IProductTemplateService
{
    Task<IList<ProductTemplate>> GetAllProductTemplatesAsync();
}

public class ProductTemplateService : IProductTemplateService
{
    protected readonly IRepository<ProductTemplate> _productTemplateRepository;

    public ProductTemplateService(IRepository<ProductTemplate> productTemplateRepository)
    {
        _productTemplateRepository = productTemplateRepository;
    }

    /// <summary>All product templates in display order.</summary>
    public virtual async Task<IList<ProductTemplate>> GetAllProductTemplatesAsync() =>
        await _productTemplateRepository.Table.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToListAsync();
}

/// <summary>Category templates.</summary>
public interface ICategoryTemplateService
{
    Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync();
}

public class CategoryTemplateService : ICategoryTemplateService
{
    protected readonly IRepository<CategoryTemplate> _categoryTemplateRepository;

    public CategoryTemplateService(IRepository<CategoryTemplate> categoryTemplateRepository)
    {
        _categoryTemplateRepository = categoryTemplateRepository;
    }

    /// <summary>All category templates in display order.</summary>
    public virtual async Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync() =>
        await _categoryTemplateRepository.Table.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToListAsync();
}
