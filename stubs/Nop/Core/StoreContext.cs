// Stand-in of nopCommerce's store context (Nop.Core): the current store is the first store row.
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;

namespace Nop.Core;

/// <summary>The store of the current request.</summary>
public interface IStoreContext
{
    /// <summary>The current store: the first store.</summary>
    Task<Store> GetCurrentStoreAsync();

    /// <summary>
    /// The store whose settings the admin edits: 0 (all stores) when there is one store, else the store the admin chose
    /// (the admin's generic attribute <see cref="StoreContext.StoreScopeConfigurationAttribute"/>), else 0.
    /// </summary>
    Task<int> GetActiveStoreScopeConfigurationAsync();
}

/// <summary>Store context over the Store table.</summary>
public class StoreContext : IStoreContext
{
    /// <summary>Key of the admin's generic attribute that holds the chosen store scope.</summary>
    public static string StoreScopeConfigurationAttribute => "AdminAreaStoreScopeConfiguration";

    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IRepository<Store> _storeRepository;
    protected readonly IWorkContext _workContext;

    protected Store _cachedStore;

    public StoreContext(IGenericAttributeService genericAttributeService,
        IRepository<Store> storeRepository,
        IWorkContext workContext)
    {
        _genericAttributeService = genericAttributeService;
        _storeRepository = storeRepository;
        _workContext = workContext;
    }

    public virtual async Task<Store> GetCurrentStoreAsync() =>
        _cachedStore ??= await _storeRepository.Table.OrderBy(store => store.Id).FirstOrDefaultAsync()
            ?? throw new InvalidOperationException("No store could be loaded.");

    public virtual async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var storeIds = await _storeRepository.Table.Select(store => store.Id).ToListAsync();
        if (storeIds.Count < 2)
            return 0;

        var customer = await _workContext.GetCurrentCustomerAsync();
        if (customer == null)
            return 0;

        var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, StoreScopeConfigurationAttribute);

        return storeIds.Contains(storeId) ? storeId : 0;
    }
}
