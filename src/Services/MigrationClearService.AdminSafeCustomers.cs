using LinqToDB;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Services.Customers;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services
{
    /// <summary>
    /// Clears data categories in foreign key safe order using direct table deletes.
    /// </summary>
    public partial class MigrationClearService
    {
        /// <summary>
        /// Builds administrator-safe customer predicates.
        /// </summary>
        /// <param name="keptCustomerId">Customer identifier that must be preserved.</param>
        /// <returns>A predicate matching protected customers and a predicate matching customers that exclude administrator-role users.</returns>
        private async Task<(
            Expression<Func<Customer, bool>> keptCustomers,
            Expression<Func<Customer, bool>> deletedCustomers)> BuildAdminSafeCustomerPredicatesAsync(int keptCustomerId)
        {
            var administratorsRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.AdministratorsRoleName);
            var administratorsRoleId = administratorsRole?.Id ?? 0;
            var roleMappings = _dataProvider.GetTable<CustomerCustomerRoleMapping>();

            Expression<Func<Customer, bool>> keptCustomers = customer => customer.IsSystemAccount || customer.Id == keptCustomerId ||
                roleMappings.Any(mapping => mapping.CustomerId == customer.Id && mapping.CustomerRoleId == administratorsRoleId);

            Expression<Func<Customer, bool>> deletedCustomers = customer => !customer.IsSystemAccount && customer.Id != keptCustomerId &&
                !roleMappings.Any(mapping => mapping.CustomerId == customer.Id && mapping.CustomerRoleId == administratorsRoleId);

            return (keptCustomers, deletedCustomers);
        }
    }
}
