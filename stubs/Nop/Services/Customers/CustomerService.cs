// Stand-in of nopCommerce's customer service (Nop.Services.Customers): customers, their roles, passwords and addresses.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

/// <summary>Reads and writes customers, customer roles, passwords and customer addresses.</summary>
public interface ICustomerService
{
    #region Customers

    /// <summary>Live (not deleted) customers, newest first, optionally those whose email contains the text.</summary>
    Task<IPagedList<Customer>> GetAllCustomersAsync(string email = null, int pageIndex = 0, int pageSize = int.MaxValue,
        bool getOnlyTotalCount = false);

    Task<Customer> GetCustomerByIdAsync(int customerId);

    /// <summary>The first customer with the email (case-insensitive), deleted or not.</summary>
    Task<Customer> GetCustomerByEmailAsync(string email);

    Task InsertCustomerAsync(Customer customer);

    /// <summary>Creates a guest customer (in the Guests role).</summary>
    Task<Customer> InsertGuestCustomerAsync();

    Task UpdateCustomerAsync(Customer customer);

    /// <summary>Marks the customer deleted (its username gets <see cref="NopCustomerServicesDefaults.CustomerDeletedSuffix"/>).</summary>
    Task DeleteCustomerAsync(Customer customer);

    #endregion

    #region Customer roles

    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);

    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);

    /// <summary>All roles, the inactive ones too when <paramref name="showHidden"/>.</summary>
    Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false);

    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);

    Task InsertCustomerRoleAsync(CustomerRole customerRole);

    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);

    Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);

    #endregion

    #region Customer passwords

    /// <summary>The customer's newest password, or null.</summary>
    Task<CustomerPassword> GetCurrentPasswordAsync(int customerId);

    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);

    #endregion

    #region Customer addresses

    Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId);

    Task InsertCustomerAddressAsync(Customer customer, Address address);

    /// <summary>Unlinks the address from the customer (and from its billing/shipping address); the caller saves the customer.</summary>
    Task RemoveCustomerAddressAsync(Customer customer, Address address);

    #endregion
}

/// <summary>Customer service over the customer tables.</summary>
public class CustomerService : ICustomerService
{
    protected readonly IRepository<Address> _addressRepository;
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerAddressMapping> _customerAddressMappingRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerCustomerRoleMappingRepository;
    protected readonly IRepository<CustomerPassword> _customerPasswordRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;

    public CustomerService(IRepository<Address> addressRepository,
        IRepository<Customer> customerRepository,
        IRepository<CustomerAddressMapping> customerAddressMappingRepository,
        IRepository<CustomerCustomerRoleMapping> customerCustomerRoleMappingRepository,
        IRepository<CustomerPassword> customerPasswordRepository,
        IRepository<CustomerRole> customerRoleRepository)
    {
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
        _customerAddressMappingRepository = customerAddressMappingRepository;
        _customerCustomerRoleMappingRepository = customerCustomerRoleMappingRepository;
        _customerPasswordRepository = customerPasswordRepository;
        _customerRoleRepository = customerRoleRepository;
    }

    #region Customers

    public virtual async Task<IPagedList<Customer>> GetAllCustomersAsync(string email = null, int pageIndex = 0, int pageSize = int.MaxValue,
        bool getOnlyTotalCount = false)
    {
        var query = _customerRepository.Table.Where(customer => !customer.Deleted);

        if (!string.IsNullOrWhiteSpace(email))
        {
            var text = email.Trim().ToLowerInvariant();
            query = query.Where(customer => customer.Email != null && customer.Email.ToLower().Contains(text));
        }

        query = query.OrderByDescending(customer => customer.CreatedOnUtc).ThenByDescending(customer => customer.Id);

        return await query.ToPagedListAsync(pageIndex, pageSize, getOnlyTotalCount);
    }

    public virtual async Task<Customer> GetCustomerByIdAsync(int customerId) => await _customerRepository.GetByIdAsync(customerId);

    public virtual async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;

        var text = email.Trim().ToLowerInvariant();

        return await _customerRepository.Table
            .Where(customer => customer.Email != null && customer.Email.ToLower() == text)
            .OrderBy(customer => customer.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task InsertCustomerAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        if (customer.CustomerGuid == Guid.Empty)
            customer.CustomerGuid = Guid.NewGuid();

        await _customerRepository.InsertAsync(customer);
    }

    public virtual async Task<Customer> InsertGuestCustomerAsync()
    {
        var guestRole = await GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName)
            ?? throw new InvalidOperationException($"'{NopCustomerDefaults.GuestsRoleName}' role could not be loaded");

        var now = DateTime.UtcNow;
        var customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Active = true,
            CreatedOnUtc = now,
            LastActivityDateUtc = now
        };

        await _customerRepository.InsertAsync(customer);
        await AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = guestRole.Id });

        return customer;
    }

    public virtual async Task UpdateCustomerAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        await _customerRepository.UpdateAsync(customer);
    }

    public virtual async Task DeleteCustomerAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        if (customer.IsSystemAccount)
            throw new InvalidOperationException($"System customer account ({customer.Id}) could not be deleted");

        customer.Deleted = true;

        // The suffix always goes on the username here, never on the email, and only when the
        // username doesn't already end with it. nopCommerce adds the suffix only when the
        // SuffixDeletedCustomers customer setting is on, and then to both a non-empty email and a
        // non-empty username.
        var suffix = NopCustomerServicesDefaults.CustomerDeletedSuffix;
        if (!string.IsNullOrEmpty(customer.Username) && !customer.Username.EndsWith(suffix, StringComparison.Ordinal))
            customer.Username += suffix;

        await UpdateCustomerAsync(customer);
    }

    #endregion

    #region Customer roles

    public virtual async Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping)
    {
        ArgumentNullException.ThrowIfNull(roleMapping);

        await _customerCustomerRoleMappingRepository.InsertAsync(roleMapping);
    }

    public virtual async Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(role);

        var customerId = customer.Id;
        var roleId = role.Id;
        await _customerCustomerRoleMappingRepository.DeleteAsync(mapping => mapping.CustomerId == customerId && mapping.CustomerRoleId == roleId);
    }

    public virtual async Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false) =>
        await _customerRoleRepository.Table
            .Where(role => showHidden || role.Active)
            .OrderBy(role => role.Name)
            .ThenBy(role => role.Id)
            .ToListAsync();

    public virtual async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
    {
        if (string.IsNullOrWhiteSpace(systemName))
            return null;

        return await _customerRoleRepository.Table
            .Where(role => role.SystemName == systemName)
            .OrderBy(role => role.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task InsertCustomerRoleAsync(CustomerRole customerRole)
    {
        ArgumentNullException.ThrowIfNull(customerRole);

        await _customerRoleRepository.InsertAsync(customerRole);
    }

    public virtual async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentException.ThrowIfNullOrEmpty(customerRoleSystemName);

        var customerId = customer.Id;

        return await (from mapping in _customerCustomerRoleMappingRepository.Table
                      join role in _customerRoleRepository.Table on mapping.CustomerRoleId equals role.Id
                      where mapping.CustomerId == customerId
                            && role.SystemName == customerRoleSystemName
                            && (!onlyActiveCustomerRoles || role.Active)
                      select role.Id).AnyAsync();
    }

    public virtual Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true) =>
        IsInCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName, onlyActiveCustomerRoles);

    #endregion

    #region Customer passwords

    public virtual async Task<CustomerPassword> GetCurrentPasswordAsync(int customerId)
    {
        if (customerId == 0)
            return null;

        return await _customerPasswordRepository.Table
            .Where(password => password.CustomerId == customerId)
            .OrderByDescending(password => password.CreatedOnUtc)
            .ThenByDescending(password => password.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task InsertCustomerPasswordAsync(CustomerPassword customerPassword)
    {
        ArgumentNullException.ThrowIfNull(customerPassword);

        if (customerPassword.CreatedOnUtc == default)
            customerPassword.CreatedOnUtc = DateTime.UtcNow;

        await _customerPasswordRepository.InsertAsync(customerPassword);
    }

    #endregion

    #region Customer addresses

    public virtual async Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId) =>
        await (from address in _addressRepository.Table
               join mapping in _customerAddressMappingRepository.Table on address.Id equals mapping.AddressId
               where mapping.CustomerId == customerId
               orderby address.Id
               select address).ToListAsync();

    public virtual async Task InsertCustomerAddressAsync(Customer customer, Address address)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(address);

        var customerId = customer.Id;
        var addressId = address.Id;
        if (await _customerAddressMappingRepository.Table.AnyAsync(mapping => mapping.CustomerId == customerId && mapping.AddressId == addressId))
            return;

        await _customerAddressMappingRepository.InsertAsync(new CustomerAddressMapping { CustomerId = customerId, AddressId = addressId });
    }

    public virtual async Task RemoveCustomerAddressAsync(Customer customer, Address address)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(address);

        var customerId = customer.Id;
        var addressId = address.Id;
        await _customerAddressMappingRepository.DeleteAsync(mapping => mapping.CustomerId == customerId && mapping.AddressId == addressId);

        if (customer.BillingAddressId == addressId)
            customer.BillingAddressId = null;
        if (customer.ShippingAddressId == addressId)
            customer.ShippingAddressId = null;
    }

    #endregion
}
