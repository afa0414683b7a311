/*
 * Deletes forums that never held a topic or post, and gathers picture and address ids tied to
 * customers into the service's shared _pictureIds and _addressIds sets for later clear steps.
 * CollectCustomerReferencesAsync must run while the GenericAttribute rows still exist, because
 * avatar ids are read from them. Addresses are taken from two places: the CustomerAddressMapping
 * table, and the BillingAddressId and ShippingAddressId columns on the customers themselves.
 */
using System.Globalization;
using FluentMigrator.Runner;
using FluentMigrator.Runner.VersionTableInfo;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Authentication.External;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Forums;
using Nop.Core.Domain.Gdpr;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Media;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services
{
    public partial class MigrationClearService
    {
        public async Task DeleteForumsWithNoActivityAsync()
        {
            // A forum matches only when all five counters and ids are zero. LastPostTime is not
            // checked.
            var emptyForums = await _dataProvider.GetTable<Forum>()
                .Where(f =>
                    f.NumTopics == 0 &&
                    f.NumPosts == 0 &&
                    f.LastTopicId == 0 &&
                    f.LastPostId == 0 &&
                    f.LastPostCustomerId == 0
                )
                .ToListAsync();

            foreach (var forum in emptyForums)
            {
                forum.NumTopics        = 0;
                forum.NumPosts         = 0;
                forum.LastTopicId      = 0;
                forum.LastPostId       = 0;
                forum.LastPostCustomerId = 0;
                forum.LastPostTime     = null;
                forum.UpdatedOnUtc     = DateTime.UtcNow;
            }

            // With no empty forums, the bulk delete call is skipped entirely.
            if (emptyForums.Any())
                await _dataProvider.BulkDeleteEntitiesAsync(emptyForums);
        }


        async Task CollectCustomerReferencesAsync(MigrationContext context)
        {
            // Gets two predicates over Customer from BuildAdminSafeCustomerPredicatesAsync, given
            // the id of the customer who started the run: keptCustomers and deletedCustomers.
            var (keptCustomers, deletedCustomers) = await BuildAdminSafeCustomerPredicatesAsync(context.Run.StartedByCustomerId);
            // This stays a query that is not run yet. It is embedded below as a subquery, so
            // customer rows are never loaded here.
            var kept = _dataProvider.GetTable<Customer>().Where(keptCustomers);

            // Collect kept picture IDs before addresses are deleted — GenericAttributes still exist
            var customerGroup = NopCustomerDefaults.CustomerAttributesGroup;
            var avatarKey     = NopCustomerDefaults.AvatarPictureIdAttribute;
            var avatarIdStrings = await _dataProvider.GetTable<GenericAttribute>()
                .Where(ga =>
                    ga.KeyGroup == customerGroup &&
                    ga.Key      == avatarKey     &&
                    kept.Any(c => c.Id == ga.EntityId))
                .Select(ga => ga.Value)
                .ToListAsync();

            // NumberStyles.None accepts plain digits only. "42" is added, but " 42", "-3" and "+7"
            // are not, and "0" is dropped by the picId > 0 test.
            foreach (var raw in avatarIdStrings)
                if (int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var picId) && picId > 0)
                    _pictureIds.Add(picId);

            // Build set of address IDs to keep (billing/shipping of kept customers)
            var customerAddresses = _dataProvider.GetTable<CustomerAddressMapping>();
            // Ids of the customers matched by the deletedCustomers predicate. Every address
            // gathered below belongs to one of these customers.
            var ids = await _dataProvider.GetTable<Customer>().Where(deletedCustomers).Select(p => p.Id).ToListAsync();

            // UnionWith and Add merge duplicates. An address that is both mapped and set as a
            // customer's billing address is held once.
            _addressIds.UnionWith(await customerAddresses
                .Where(m => ids.Contains(m.CustomerId))
                .Select(m => m.AddressId)
                .ToListAsync());

            var customers = await _dataProvider.GetTable<Customer>()
                .Where(c => ids.Contains(c.Id))
                .Select(c => new { c.BillingAddressId, c.ShippingAddressId })
                .ToListAsync();


            foreach (var customer in customers)
            {
                // The pattern "is > 0" is false for both null and 0, so a customer with no billing
                // or shipping address adds nothing.
                if (customer.BillingAddressId is > 0)  _addressIds.Add(customer.BillingAddressId.Value);
                if (customer.ShippingAddressId is > 0) _addressIds.Add(customer.ShippingAddressId.Value);
            }
        }
    }
}
