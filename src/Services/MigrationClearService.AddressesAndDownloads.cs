/*
 * Deletes the addresses and downloads whose ids earlier clear steps collected in _addressIds and
 * _downloadIds. Each method copies its set and empties it first, so a second call does nothing
 * until new ids are collected. Deletes run in chunks of SqlInChunk ids, which bounds the size of
 * each IN list.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using LinqToDB;
using LinqToDB.Data;
using Nop.Core.Domain.Affiliates;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Forums;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Directory;
using Nop.Services.ExportImport;
using Expression = System.Linq.Expressions.Expression;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

public partial class MigrationClearService
{
    private async Task ClearUnusedAddressesAsync(MigrationContext context)
    {
        if (_addressIds.Any())
        {
            // Copied before clearing, because the set is emptied before the chunks are deleted.
            var addressIds = _addressIds.ToList();
            _addressIds.Clear();
            var customers = _dataProvider.GetTable<Customer>();
            var customerAddresses = _dataProvider.GetTable<CustomerAddressMapping>();
            var orders = _dataProvider.GetTable<Order>();
            var affiliates = _dataProvider.GetTable<Affiliate>();
            // An address is deleted only if no customer mapping, no customer billing or shipping
            // address, no order billing, shipping or pickup address and no affiliate still refers
            // to it. Ids that are still in use are dropped from the set anyway.
            foreach (var chunk in addressIds.Chunk(SquarespaceMigrationDefaults.SqlInChunk))
                await DeleteWhereAsync<Address>(context, $"Id IN ({string.Join(",", chunk)})", a => chunk.Contains(a.Id) &&
                    !customerAddresses.Any(ca => ca.AddressId == a.Id) &&
                    !customers.Any(c => c.BillingAddressId == a.Id || c.ShippingAddressId == a.Id) &&
                    !orders.Any(o => o.BillingAddressId == a.Id || o.ShippingAddressId == a.Id || o.PickupAddressId == a.Id) &&
                    !affiliates.Any(af => af.AddressId == a.Id),
                    null, null
                );
        }
    }

    private async Task ClearDownloadsAsync(MigrationContext context)
    {
        if (_downloadIds.Any())
        {
            var downloadIds = _downloadIds.ToList();
            _downloadIds.Clear();
            // Downloads are deleted by id alone, with no reference check.
            foreach (var chunk in downloadIds.Chunk(SquarespaceMigrationDefaults.SqlInChunk))
                await DeleteWhereAsync<Download>(context, $"Id IN ({string.Join(",", chunk)})", d => chunk.Contains(d.Id), null, null);
        }
    }
}
