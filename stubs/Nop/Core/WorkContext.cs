// Stand-in of nopCommerce's work context (Nop.Core): the current customer is the host's admin, the working language the store's.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core;

/// <summary>The customer and language of the current request.</summary>
public interface IWorkContext
{
    /// <summary>The current customer: the (first) customer with the Administrators role, else the first customer.</summary>
    Task<Customer> GetCurrentCustomerAsync();

    /// <summary>The working language: the store's default language, else the first published language.</summary>
    Task<Language> GetWorkingLanguageAsync();
}

/// <summary>Work context over the customer, language and store tables.</summary>
public class WorkContext : IWorkContext
{
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;
    protected readonly IRepository<Language> _languageRepository;
    protected readonly IRepository<Store> _storeRepository;

    protected Customer _cachedCustomer;
    protected Language _cachedLanguage;

    public WorkContext(IRepository<Customer> customerRepository,
        IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
        IRepository<CustomerRole> customerRoleRepository,
        IRepository<Language> languageRepository,
        IRepository<Store> storeRepository)
    {
        _customerRepository = customerRepository;
        _customerRoleMappingRepository = customerRoleMappingRepository;
        _customerRoleRepository = customerRoleRepository;
        _languageRepository = languageRepository;
        _storeRepository = storeRepository;
    }

    /// <summary>
    /// Unlike nopCommerce, which reads the request's signed-in or guest customer and creates a
    /// guest if needed, this takes the first active administrator by Id, else the first undeleted
    /// customer, else null.
    /// </summary>
    public virtual async Task<Customer> GetCurrentCustomerAsync()
    {
        if (_cachedCustomer != null)
            return _cachedCustomer;

        var administratorsRoleName = NopCustomerDefaults.AdministratorsRoleName;
        var admin = await (from customer in _customerRepository.Table
                           join mapping in _customerRoleMappingRepository.Table on customer.Id equals mapping.CustomerId
                           join role in _customerRoleRepository.Table on mapping.CustomerRoleId equals role.Id
                           where role.SystemName == administratorsRoleName && role.Active && customer.Active && !customer.Deleted
                           orderby customer.Id
                           select customer).FirstOrDefaultAsync();

        return _cachedCustomer = admin
            ?? await _customerRepository.Table.Where(customer => !customer.Deleted).OrderBy(customer => customer.Id).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Unlike nopCommerce, this ignores the customer's chosen language and takes the first store's
    /// default language, else a published one.
    /// </summary>
    public virtual async Task<Language> GetWorkingLanguageAsync()
    {
        if (_cachedLanguage != null)
            return _cachedLanguage;

        var store = await _storeRepository.Table.OrderBy(s => s.Id).FirstOrDefaultAsync();
        var language = store == null || store.DefaultLanguageId == 0
            ? null
            : await _languageRepository.GetByIdAsync(store.DefaultLanguageId);

        return _cachedLanguage = language
            ?? await _languageRepository.Table.OrderByDescending(l => l.Published).ThenBy(l => l.DisplayOrder).ThenBy(l => l.Id).FirstOrDefaultAsync();
    }
}
