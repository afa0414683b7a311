using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Topics;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

public partial class MigrationClearService
{
    /// <summary>
    /// Deletes all migrated pages: topics with system name starting with the page prefix.
    /// Also removes legacy policy topics (privacyinfo, shippinginfo, conditionsinfo)
    /// that may have been created by earlier versions of this plugin.
    /// Hard deletes topic entities.
    /// </summary>
    public async Task ClearPagesTopicsAsync(MigrationContext context)
    {
        //also clear legacy hard-coded policy topics from previous plugin versions
        var policyNames = new List<string>
        {
            SquarespaceMigrationDefaults.PolicyTopicSystemNames.Privacy,
            SquarespaceMigrationDefaults.PolicyTopicSystemNames.Shipping,
            SquarespaceMigrationDefaults.PolicyTopicSystemNames.Returns
        };

        var pageTopics = (await _dataProvider.GetTable<Topic>()
                .Where(t => t.SystemName.StartsWith(SquarespaceMigrationDefaults.PageTopicSystemNamePrefix) ||
                            policyNames.Any(name => t.SystemName.StartsWith(name)))
                .OrderBy(t => t.Id)
                .ToListAsync())
            .Where(topic =>
                topic.SystemName.StartsWith(SquarespaceMigrationDefaults.PageTopicSystemNamePrefix, StringComparison.Ordinal) ||
                policyNames.Any(name => topic.SystemName == name ||
                                        topic.SystemName.StartsWith(name + "_", StringComparison.Ordinal)))
            .ToList();

        foreach (var topic in pageTopics)
        {
            await CheckRequestsAsync(context);
            await _topicService.DeleteTopicAsync(topic);
            Count(SquarespaceMigrationDefaults.TopicEntityType, 1);
        }
    }

    /// <summary>
    /// Deletes migrated pages based on the stored maps.
    /// </summary>
    private async Task ClearPagesTopicsFromMapsAsync(MigrationContext context, List<MigrationMap> pageMaps)
    {
        // Remove topics
        foreach (var map in pageMaps)
            await ClearTopicAsync(context, map);
    }

    /// <summary>
    /// Deletes migrated menus based on the stored maps.
    /// </summary>
    private async Task ClearMenusFromMapsAsync(MigrationContext context, List<MigrationMap> menuMaps)
    {
        foreach (var map in menuMaps)
            await ClearMenuAsync(context, map);
    }

    /// <summary>
    /// Collects address and download ids linked to the given orders
    /// </summary>
    private async Task CollectOrderReferencesAsync(IList<int> ids)
    {
        //collect FK ids from Order (no navigation properties — only scalar columns)
        var addresses = await _dataProvider.GetTable<Order>()
            .Where(o => ids.Contains(o.Id))
            .Select(o => new { o.BillingAddressId, o.ShippingAddressId, o.PickupAddressId })
            .ToListAsync();

        foreach (var order in addresses)
        {
            _addressIds.Add(order.BillingAddressId);
            if (order.ShippingAddressId > 0)
                _addressIds.Add(order.ShippingAddressId.Value);

            if (order.PickupAddressId > 0)
                _addressIds.Add(order.PickupAddressId.Value);
        }

        var fromItems = await _dataProvider.GetTable<OrderItem>()
            .Where(oi => ids.Contains(oi.OrderId) && oi.LicenseDownloadId > 0)
            .Select(oi => oi.LicenseDownloadId.Value)
            .ToListAsync();

        _downloadIds.UnionWith(fromItems);

        var fromNotes = await _dataProvider.GetTable<OrderNote>()
            .Where(n => ids.Contains(n.OrderId) && n.DownloadId > 0)
            .Select(n => n.DownloadId)
            .ToListAsync();

        _downloadIds.UnionWith(fromNotes);
    }

    /// <summary>
    /// Deletes addresses and downloads collected during orders
    /// </summary>
    private async Task DeleteOrderReferencesAsync(MigrationContext context)
    {
        await DeleteAddressesAsync(context);
        await DeleteDownloadsAsync(context);
    }
}
