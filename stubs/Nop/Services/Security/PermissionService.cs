// Stand-in of nopCommerce's permission service (Nop.Services.Security): the stand-in's admin (the current customer, in the
// Administrators role) has every permission.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;

namespace Nop.Services.Security;

/// <summary>Checks permissions.</summary>
public interface IPermissionService
{
    /// <summary>Whether the current customer has the permission: every permission is granted to the Administrators role.</summary>
    Task<bool> AuthorizeAsync(string permissionSystemName);
}

/// <summary>Permission service: administrators have every permission, others none.</summary>
public class PermissionService : IPermissionService
{
    protected readonly ICustomerService _customerService;
    protected readonly IWorkContext _workContext;

    public PermissionService(ICustomerService customerService, IWorkContext workContext)
    {
        _customerService = customerService;
        _workContext = workContext;
    }

    public virtual async Task<bool> AuthorizeAsync(string permissionSystemName)
    {
        if (string.IsNullOrEmpty(permissionSystemName))
            return false;

        var customer = await _workContext.GetCurrentCustomerAsync();

        return customer != null && customer.Active && !customer.Deleted
            && await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName);
    }
}
