/*
 * Runs a clear: gets the Clear step, resets the collected id sets, builds customer predicates that
 * spare the run's starting admin and counts the remaining work. It then cancels other paused or
 * interrupted import runs and clears imported content, sales, content, catalog and customers in
 * that fixed order. Migration records are deleted only when no phase failed. Caches are flushed at
 * the end, and the result is true only when there were no failures. While customers are deleted,
 * the address ids they used are collected into _addressIds for later cleanup.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using LinqToDB;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

/// <summary>
/// Removes data imported by a migration, or all commerce data for a full clean.
/// </summary>
public partial class MigrationClearService
{
    /// <summary>
    /// Clears customers, profiles, wishlists, cart items and saved addresses.
    /// </summary>
    protected async Task ClearCustomersAsync(MigrationContext context, Expression<Func<Customer, bool>> keptCustomers,
        Expression<Func<Customer, bool>> deletedCustomers)
    {
        // Cart items, wishlists and newsletter subscriptions are removed before any customer is
        // deleted.
        await DeleteWhereAsync<ShoppingCartItem>(context, "shopping cart item");

        await DeleteWhereAsync<CustomWishlist>(context, "wishlist");

        await DeleteWhereAsync<NewsLetterSubscription>(context, "newsletter subscription");

        var customerGroup = nameof(Customer);
        var avatarKey = NopCustomerDefaults.AvatarPictureIdAttribute;

        // Removes the avatar attribute rows of all customers before the pictures are deleted.
        await TryAsync(context, "customer picture-attribute link", async () =>
        {
            _ = await _dataProvider.BulkDeleteAsync<GenericAttribute>(attribute => attribute.KeyGroup == customerGroup
                                                                                   && attribute.Key == avatarKey);
        });

        await DeletePicturesAsync(context);

        var customerAddresses = _dataProvider.GetTable<CustomerAddressMapping>();

        // The first callback receives the ids of customers about to be deleted and adds their
        // mapped address ids to _addressIds. The second callback deletes every row of the customer
        // address mapping table.
        await DeleteWhereAsync<Customer>(context, "customer", deletedCustomers, async ids =>
        {
            _addressIds.UnionWith(await customerAddresses
                .Where(mapping => ids.Contains(mapping.CustomerId))
                .Select(mapping => mapping.AddressId)
                .ToArrayAsync());
        }, async () =>
        {
            _ = await customerAddresses.DeleteAsync();
        });

        await DeleteTracesAsync<Customer>(context, true);

        await TryAsync(context, "unused saved address", async () =>
        {
            var addressCustomers = _dataProvider.GetTable<CustomerAddressMapping>();
            // Addresses still mapped to some customer survive. With _addressIds {4, 7} and 7 still
            // mapped, only 4 is deleted.
            var usedAddressIds = await addressCustomers.Select(mapping => mapping.AddressId).Distinct().ToArrayAsync();

            _ = await _dataProvider.BulkDeleteAsync<Address>(address => _addressIds.Contains(address.Id) && !usedAddressIds.Contains(address.Id));
        });
    }

    /// <summary>
    /// Clears migrated data.
    /// </summary>
    public virtual async Task<bool> ClearAsync(MigrationContext context)
    {
        var run = context.Run;
        var step = await _runService.GetOrCreateStepAsync(run.Id, MigrationStepType.Clear);
        context.Step = step;

        // Reset so that ids collected by an earlier clear on this instance are not deleted again.
        _addressIds.Clear();
        _pictureIds.Clear();
        _downloadIds.Clear();

        var (keptCustomers, deletedCustomers) = await BuildAdminSafeCustomerPredicatesAsync(run.StartedByCustomerId);
        var remaining = await CountObjectsAsync(deletedCustomers);

        step.Status = MigrationStepStatus.Loading;
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.FinishedOnUtc = null;
        step.LastError = null;
        step.Failed = 0;
        // Adds the remaining count to what was already processed, so a resumed step keeps its
        // progress: 200 processed and 800 remaining gives 1000. Expected is set only the first
        // time.
        step.Extracted = step.Processed + remaining;
        step.Expected ??= step.Extracted;

        await SaveProgressAsync(context);
        await LogAsync(context, MigrationLogLevel.Info, $"Clear remaining object count is {remaining:N0}.");

        // Other import runs that are paused or interrupted are cancelled, so none of them can
        // resume against cleared data.
        foreach (var openRun in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Paused, MigrationRunStatus.Interrupted))
        {
            if (openRun.Id != run.Id && openRun.Mode == MigrationRunMode.Import)
            {
                await _runService.MarkCancelledAsync(openRun.Id);
                await LogAsync(context, MigrationLogLevel.Info, $"Cancelled {openRun.Status.ToString().ToLowerInvariant()} import run #{openRun.Id} before clearing.");
            }
        }

        await RunPhaseAsync(context, "Imported content", () => ClearImportedContentAsync(context));
        await RunPhaseAsync(context, "Sales", () => ClearSalesAsync(context));
        await RunPhaseAsync(context, "Content", () => ClearContentAsync(context));
        await RunPhaseAsync(context, "Catalog", () => ClearCatalogAsync(context));
        await RunPhaseAsync(context, "Customers", () => ClearCustomersAsync(context, keptCustomers, deletedCustomers));

        // If any phase failed, the migration records are kept so the map still lists what could
        // not be deleted.
        if (step.Failed == 0)
            await RunPhaseAsync(context, "Migration records", () => ClearMigrationDataAsync(context));
        else
            await LogAsync(context, MigrationLogLevel.Warning, "Migration records were kept because one or more clear steps failed.");

        // Static, map and redirect caches are flushed so no lookup returns deleted entities.
        await _staticCacheManager.ClearAsync();
        _mapService.ClearCache();
        await _redirectService.ClearCacheAsync();

        step.Status = step.Failed > 0 ? MigrationStepStatus.CompletedWithErrors : MigrationStepStatus.Completed;
        step.FinishedOnUtc = DateTime.UtcNow;
        step.Message = $"Deleted {step.Succeeded:N0}; updated {step.Updated:N0}; failed {step.Failed:N0}.";

        await SaveProgressAsync(context);
        await LogAsync(context, step.Failed > 0 ? MigrationLogLevel.Warning : MigrationLogLevel.Info, $"Clear completed. {step.Message}");
        return step.Failed == 0;
    }

    protected static readonly HashSet<Type> _countedTypes =
    [
        typeof(Order), typeof(GiftCard), typeof(Discount), typeof(BlogPost), typeof(NewsItem),
        typeof(Product), typeof(Category), typeof(Manufacturer), typeof(Vendor), typeof(Warehouse), typeof(Customer),
    ];
}
