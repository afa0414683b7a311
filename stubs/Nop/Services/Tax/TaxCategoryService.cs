// Stand-in of nopCommerce's tax category service (Nop.Services.Tax): only the members the plug-in calls.
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Tax;

/// <summary>Tax categories.</summary>
public interface ITaxCategoryService
{
    Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();
}

public class TaxCategoryService : ITaxCategoryService
{
    protected readonly IRepository<TaxCategory> _taxCategoryRepository;

    public TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository)
    {
        _taxCategoryRepository = taxCategoryRepository;
    }

    /// <summary>All tax categories in display order.</summary>
    public virtual async Task<IList<TaxCategory>> GetAllTaxCategoriesAsync() =>
        await _taxCategoryRepository.Table.OrderBy(tc => tc.DisplayOrder).ThenBy(tc => tc.Id).ToListAsync();
}
