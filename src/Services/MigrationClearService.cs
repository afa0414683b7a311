/*
 * Removes data created by a migration from the Nop database and media folders, reporting progress
 * on the run's Clear step. Table deletions go through DeleteWhereAsync, which removes rows in
 * batches of up to 1000 ids, checks for cancel and pause requests before each batch and saves
 * progress as it goes. TryAsync wraps each unit of work so a failure is counted and logged while
 * the remaining work continues. RunPhaseAsync sets the current phase name, which prefixes several
 * log names, and gathers per-name counts that it logs as one summary when the phase ends. The
 * address, picture and download id sets are filled before the deletions that read them, so
 * GetCustomerFiltersAsync has to run while the customers' orders and address links still exist.
 */
using System.Globalization;
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using LinqToDB;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.FilterLevels;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Topics;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Blogs;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Media;
using Nop.Services.Menus;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

/// <summary>
/// Removes migration-generated Nop data.
/// </summary>
public partial class MigrationClearService
{
    #region Fields

    protected readonly ICustomerService _customerService;
    protected readonly IMenuService _menuService;
    protected readonly INopDataProvider _dataProvider;
    protected readonly INopFileProvider _fileProvider;
    protected readonly IPictureService _pictureService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly ITopicService _topicService;
    protected readonly MediaSettings _mediaSettings;
    protected readonly MenuHelper _menuHelper;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationRunService _runService;
    /// <summary>
    /// Address ids gathered from migrated customers' billing addresses and address links;
    /// DeleteAddressesAsync removes the address links that point at them. The set lives on the
    /// instance, so ids add up across calls.
    /// </summary>
    protected readonly HashSet<int> _addressIds = [];
    /// <summary>
    /// Picture ids whose files DeletePicturesAsync removes from the thumbs and images folders; an
    /// empty set makes it do nothing.
    /// </summary>
    protected readonly HashSet<int> _pictureIds = [];
    /// <summary>
    /// Download ids that DeleteDownloadsAsync deletes; with an empty set the query matches no rows.
    /// </summary>
    protected readonly HashSet<int> _downloadIds = [];
    /// <summary>
    /// Per-name deletion totals for the current phase, keyed ordinally and kept in insertion order,
    /// so the summary lists names in the order they were first counted.
    /// </summary>
    protected readonly OrderedDictionary<string, int> _phaseCounts = new(StringComparer.Ordinal);

    /// <summary>
    /// Name of the phase set by RunPhaseAsync; when not null it prefixes the names used by the
    /// trace, address, download, picture and content helpers.
    /// </summary>
    protected string? _phase;

    #endregion

    #region Ctor

    public MigrationClearService(ICustomerService customerService,
        IMenuService menuService,
        INopDataProvider dataProvider,
        INopFileProvider fileProvider,
        IPictureService pictureService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        ITopicService topicService,
        MediaSettings mediaSettings,
        MenuHelper menuHelper,
        MigrationLogService logService,
        MigrationMapService mapService,
        MigrationRedirectService redirectService,
        MigrationRunService runService)
    {
        _customerService = customerService;
        _menuService = menuService;
        _dataProvider = dataProvider;
        _fileProvider = fileProvider;
        _pictureService = pictureService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _topicService = topicService;
        _mediaSettings = mediaSettings;
        _menuHelper = menuHelper;
        _logService = logService;
        _mapService = mapService;
        _redirectService = redirectService;
        _runService = runService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Every entry is tagged with the run id and the Clear step type, so callers pass only the
    /// level, message and details.
    /// </summary>
    protected Task LogAsync(MigrationContext context, MigrationLogLevel level, string message, string? details = null)
    {
        return _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Clear, level, message, details);
    }

    /// <summary>
    /// Writes the step first, then re-reads the cancel and pause flags so the run row saved next
    /// carries the stored values rather than stale ones from memory, along with a fresh heartbeat
    /// on both the run and the context. It does not throw on a request; CheckRequestsAsync is the
    /// method that acts on them.
    /// </summary>
    protected async Task SaveProgressAsync(MigrationContext context)
    {
        await _runService.UpdateStepAsync(context.Step);

        var (cancelRequested, pauseRequested) = await _runService.GetRequestsAsync(context.Run.Id);
        context.Run.CancelRequested = cancelRequested;
        context.Run.PauseRequested = pauseRequested;
        context.Run.HeartbeatUtc = DateTime.UtcNow;
        context.Run.CurrentStepTypeId = (int)MigrationStepType.Clear;
        context.LastHeartbeatUtc = DateTime.UtcNow;
        await _runService.UpdateRunAsync(context.Run);
    }

    /// <summary>
    /// The local cancellation token is checked before the database round trip; a stored cancel
    /// request wins over a pause request when both are set.
    /// </summary>
    protected async Task CheckRequestsAsync(MigrationContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();

        var (cancelRequested, pauseRequested) = await _runService.GetRequestsAsync(context.Run.Id);
        if (cancelRequested)
            throw new MigrationCancelledException();

        if (pauseRequested)
            throw new MigrationPausedException();
    }

    /// <summary>
    /// Zero and negative counts are ignored, so a phase summary lists only names that removed
    /// something. Example: Count("Products deleted", 1000) then Count("Products deleted", 200)
    /// leaves 1200 under that name.
    /// </summary>
    protected void Count(string name, int count)
    {
        if (count <= 0)
            return;

        _phaseCounts[name] = _phaseCounts.TryGetValue(name, out var current) ? current + count : count;
    }

    /// <summary>
    /// Runs one unit of work so a failure is recorded without stopping the caller: the exception
    /// adds one to Step.Failed and is logged with its full text, then control returns normally.
    /// OperationCanceledException and MigrationPausedException are not caught and pass up to end
    /// the run.
    /// </summary>
    protected async Task TryAsync(MigrationContext context, string name, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not MigrationPausedException)
        {
            context.Step.Failed++;
            await LogAsync(context, MigrationLogLevel.Error, $"{name} failed: {exception.Message}", exception.ToString());
        }
    }

    /// <summary>
    /// Resets the counts, saves progress with the phase name as the step message, runs the action,
    /// then logs one summary such as "Content: Blog posts deleted=3, Topics deleted=2." or
    /// "Content: 0." when nothing was counted, and saves again. An exception from the action skips
    /// the summary and the second save.
    /// </summary>
    protected async Task RunPhaseAsync(MigrationContext context, string phase, Func<Task> action)
    {
        _phase = phase;
        _phaseCounts.Clear();
        context.Step.Message = phase;
        await SaveProgressAsync(context);

        await action();

        await LogAsync(context, MigrationLogLevel.Info, _phaseCounts.Count > 0
            ? $"{phase}: {string.Join(", ", _phaseCounts.Select(item => $"{item.Key}={item.Value}"))}."
            : $"{phase}: 0.");

        await SaveProgressAsync(context);
    }

    /// <summary>
    /// The predicate is handed straight to the count; callers that omit it count every row in the
    /// table.
    /// </summary>
    protected Task<int> CountAsync<TEntity>(Expression<Func<TEntity, bool>>? predicate = null) where TEntity : BaseEntity
    {
        return _dataProvider.GetTable<TEntity>().CountAsync(predicate);
    }

    /// <summary>
    /// Deletes the matching rows in batches: each pass reads up to 1000 ids, lets beforeDelete
    /// remove dependent rows for exactly those ids, then deletes them. The whole loop runs inside
    /// TryAsync, so a failure stops only this table.
    /// </summary>
    protected Task DeleteWhereAsync<TEntity>(MigrationContext context,
        string name,
        Expression<Func<TEntity, bool>>? predicate = null,
        Func<IList<int>, Task>? beforeDelete = null,
        Func<Task>? afterDelete = null) where TEntity : BaseEntity
    {
        var step = context.Step;
        // Only entity types in _countedTypes add to the phase summary; Step.Updated grows for
        // every type.
        var counted = _countedTypes.Contains(typeof(TEntity));

        return TryAsync(context, name, async () =>
        {
            var table = _dataProvider.GetTable<TEntity>();
            var query = predicate is null ? table : table.Where(predicate);
            var read = 0;

            while (true)
            {
                await CheckRequestsAsync(context);
                // Deleted rows drop out of the query, so each pass picks up the next batch and the
                // loop ends when the query returns nothing.
                var ids = await query.Select(entity => entity.Id).Take(1000).ToListAsync();
                if (ids.Count == 0)
                {
                    // afterDelete runs once, only when no rows remain, including when nothing
                    // matched from the start; it does not run if a batch failed.
                    if (afterDelete is not null)
                        await afterDelete();

                    return;
                }

                if (beforeDelete is not null)
                    await beforeDelete(ids);

                // The batch delete keeps the original predicate as well as the id list, so a row
                // that stopped matching after the ids were read is left in place.
                var filtered = query.Where(entity => ids.Contains(entity.Id));

                var deleted = await filtered.DeleteAsync();
                if (counted)
                    Count(name, deleted);
                step.Updated += deleted;
                step.Message = $"{name}: {step.Updated}/{step.Expected}.";

                read += ids.Count;

                // Example: after a first full batch, read is 1000, so progress is saved then and
                // after every later batch; a lone batch of 250 with Updated at 250 is not saved
                // here because neither test holds.
                if (read >= 1000 || step.Updated % 100 == 0)
                    await SaveProgressAsync(context);

                context.CancellationToken.ThrowIfCancellationRequested();
            }
        });
    }

    /// <summary>
    /// Removes the migration maps that point at an entity of type TEntity, leaving maps with no
    /// positive Nop id. The name gets the phase prefix when a phase is set.
    /// </summary>
    protected Task DeleteTracesAsync<TEntity>(MigrationContext context, bool genericAttributes = false) where TEntity : BaseEntity
    {
        var name = _phase is null
            ? $"{typeof(TEntity).Name} traces deleted"
            : $"{_phase}: {typeof(TEntity).Name} traces deleted";

        return DeleteWhereAsync<MigrationMap>(context, name, map => map.NopEntityName == typeof(TEntity).Name && map.NopEntityId > 0,
            beforeDelete: async ids =>
            {
                // Generic attributes are deleted in beforeDelete because the entity ids are read
                // from this batch's maps, which are gone once the batch delete runs; only
                // attributes whose key group is the type name and whose entity id is mapped are
                // touched.
                if (genericAttributes)
                {
                    var entityIds = await _dataProvider.GetTable<MigrationMap>().Where(map => ids.Contains(map.Id) && map.NopEntityId > 0).Select(map => map.NopEntityId).ToListAsync();
                    await _dataProvider.GetTable<GenericAttribute>().Where(item => item.KeyGroup == typeof(TEntity).Name && item.EntityId > 0 && entityIds.Contains(item.EntityId)).DeleteAsync();
                }
            });
    }

    protected Task DeleteAddressesAsync(MigrationContext context)
    {
        // Deletes the customer address links for the ids in _addressIds and counts them under the
        // name without the phase prefix; an empty set returns with nothing deleted.
        return TryAsync(context, _phase is null ? "Imported customer addresses deleted" : $"{_phase}: Imported customer addresses deleted", async () =>
        {
            if (_addressIds.Count == 0)
                return;

            var deleted = await _dataProvider.GetTable<CustomerAddressMapping>().Where(address => _addressIds.Contains(address.AddressId)).DeleteAsync();
            Count("Imported customer addresses deleted", deleted);
        });
    }

    protected Task DeleteDownloadsAsync(MigrationContext context)
    {
        // The inner DeleteWhereAsync has its own TryAsync and reports under the unprefixed name,
        // so a failure in the delete is logged by the inner wrapper; the outer one sees only what
        // escapes it.
        return TryAsync(context, _phase is null ? "Downloads deleted" : $"{_phase}: Downloads deleted", async () => await DeleteWhereAsync<Download>(context, "Downloads deleted", download => _downloadIds.Contains(download.Id)));
    }

    /// <summary>
    /// Scans a media folder and deletes files whose names begin with a migrated picture id followed
    /// by an underscore, returning how many were deleted and how many could not be. A missing
    /// folder yields (0, 0).
    /// </summary>
    protected async Task<(int Deleted, int Failed)> DeletePictureFilesAsync(MigrationContext context, string directoryPath, ISet<int> pictureIds, bool originals)
    {
        if (!_fileProvider.DirectoryExists(directoryPath))
            return (0, 0);

        var deleted = 0;
        var failed = 0;
        var read = 0;

        foreach (var filePath in _fileProvider.GetFiles(directoryPath, "*", originals))
        {
            // Requests are checked once per 1000 files read, so a long scan can still be paused or
            // cancelled.
            if (++read % 1000 == 0)
                await CheckRequestsAsync(context);

            var fileName = _fileProvider.GetFileName(filePath);
            var separatorIndex = fileName.IndexOf('_');

            // NumberStyles.None accepts digits only. Example: "123_0.jpeg" gives id 123;
            // "abc_1.png" and "_1.png" are skipped because the prefix is not a number or is empty.
            if (separatorIndex <= 0 || !int.TryParse(fileName.AsSpan(0, separatorIndex), NumberStyles.None, CultureInfo.InvariantCulture, out var pictureId))
                continue;

            if (!pictureIds.Contains(pictureId))
                continue;

            // In the originals folder only a file whose id is followed by "_0." is removed, so
            // "123_0.jpeg" goes and "123_450.jpeg" stays; in the thumbs folder every file of a
            // matching id is removed.
            if (originals && !fileName.AsSpan(separatorIndex).StartsWith("_0.", StringComparison.Ordinal))
                continue;

            try
            {
                _fileProvider.DeleteFile(filePath);
                deleted++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Files that are locked or not permitted are counted as failed and the scan goes
                // on; other exceptions end the scan and reach the caller's TryAsync.
                failed++;
            }
        }

        return (deleted, failed);
    }

    protected Task DeletePicturesAsync(MigrationContext context)
    {
        // Deletes files from the thumbs folder and then the originals folder for the ids in
        // _pictureIds. Files that could not be deleted are added to Step.Failed and reported in
        // one warning.
        return TryAsync(context, _phase is null ? "Pictures deleted" : $"{_phase}: Pictures deleted", async () =>
        {
            if (_pictureIds.Count == 0)
                return;

            await CheckRequestsAsync(context);
            var (deleted, failed) = await DeletePictureFilesAsync(context, _fileProvider.GetAbsolutePath(NopMediaDefaults.ImageThumbsPath), _pictureIds, false);
            var (originalsDeleted, originalsFailed) = await DeletePictureFilesAsync(context, _fileProvider.GetAbsolutePath("images"), _pictureIds, true);

            deleted += originalsDeleted;
            failed += originalsFailed;
            Count("Picture files deleted", deleted);
            context.Step.Failed += failed;

            if (failed > 0)
                await LogAsync(context, MigrationLogLevel.Warning, $"{failed} migrated picture file(s) could not be deleted.");
        });
    }

    #endregion

    #region Customers

    /// <summary>
    /// Builds two customer filters, one for customers mapped under "Customer" and one for those
    /// mapped under "Customer:SquarespaceId", both leaving out keptCustomerId. As a side effect it
    /// adds the billing address ids of the first filter's customers' orders and the ids of their
    /// address links to _addressIds, so it has to run before those orders and links are deleted.
    /// </summary>
    protected async Task<(Expression<Func<Customer, bool>> DeletedCustomers, Expression<Func<Customer, bool>> DeletedCustomerMaps)> GetCustomerFiltersAsync(int keptCustomerId)
    {
        Expression<Func<Customer, bool>> importedCustomer(string mappedEntityType)
        {
            // The map lookup is written inside the expression so the provider turns it into a
            // subquery instead of loading maps; maps of any store match.
            return customer => customer.Id != keptCustomerId
                && _dataProvider.GetTable<MigrationMap>().Any(map => map.NopEntityId == customer.Id
                    && map.NopEntityName == mappedEntityType);
        }

        var deletedCustomers = importedCustomer(nameof(Customer));
        var deletedCustomerMaps = importedCustomer($"{nameof(Customer)}:SquarespaceId");
        // customerIds stays a query and is embedded as a subquery in the two reads below.
        var customerIds = _dataProvider.GetTable<Customer>().Where(deletedCustomers).Select(customer => customer.Id);

        _addressIds.UnionWith(await _dataProvider.GetTable<Order>().Where(order => customerIds.Contains(order.CustomerId)).Select(order => order.BillingAddressId).ToListAsync());
        _addressIds.UnionWith(await _dataProvider.GetTable<CustomerAddressMapping>().Where(mapping => customerIds.Contains(mapping.CustomerId)).Select(mapping => mapping.AddressId).ToListAsync());
        // Id 0 is dropped so the set holds no value that refers to no address.
        _addressIds.Remove(0);

        return (deletedCustomers, deletedCustomerMaps);
    }

    #endregion

    #region Counting

    /// <summary>
    /// Adds up every row of the listed sales, content and catalog tables, without any filter, plus
    /// the customers that match deletedCustomers.
    /// </summary>
    protected async Task<int> CountObjectsAsync(Expression<Func<Customer, bool>> deletedCustomers)
    {
        var total = await CountAsync<Order>();
        total += await CountAsync<GiftCard>();
        total += await CountAsync<Discount>();
        total += await CountAsync<BlogPost>();
        total += await CountAsync<NewsItem>();
        total += await CountAsync<Product>();
        total += await CountAsync<Category>();
        total += await CountAsync<Manufacturer>();
        total += await CountAsync<Vendor>();
        total += await CountAsync<Warehouse>();
        total += await CountAsync(deletedCustomers);
        return total;
    }

    #endregion

    #region Clearing

    /// <summary>
    /// Maps without a positive Nop id are left alone and not counted. A topic the plugin created is
    /// deleted; a store topic only loses its body. The map is removed and Succeeded counted only
    /// when these steps finish, so a failure leaves the map in place for a later run.
    /// </summary>
    protected Task ClearTopicAsync(MigrationContext context, MigrationMap map)
    {
        return TryAsync(context, $"Imported content block reset: {map.SourceKey}", async () =>
        {
            if (map.NopEntityId <= 0)
                return;

            await CheckRequestsAsync(context);
            var topic = await _topicService.GetTopicByIdAsync(map.NopEntityId);

            if (topic is null)
            {
                // already gone: only the map is left to remove
            }
            else if (map.CreatedByPlugin)
            {
                await _topicService.DeleteTopicAsync(topic);
            }
            else
            {
                topic.Body = null;
                await _topicService.UpdateTopicAsync(topic);
            }

            await _mapService.DeleteAsync(map);
            context.Step.Succeeded++;
        });
    }

    /// <summary>
    /// Same flow as ClearTopicAsync for menus: a store menu is restored by MenuHelper, a plugin
    /// menu is deleted, and a menu already gone only loses its map. Both of the first two outcomes
    /// add one to "Cleared menus".
    /// </summary>
    protected Task ClearMenuAsync(MigrationContext context, MigrationMap map)
    {
        return TryAsync(context, $"Imported menu reset: {map.SourceKey}", async () =>
        {
            if (map.NopEntityId <= 0)
                return;

            await CheckRequestsAsync(context);
            var menu = await _menuService.GetMenuByIdAsync(map.NopEntityId);

            if (menu is null)
            {
                // already gone: only the map is left to remove
            }
            else if (!map.CreatedByPlugin)
            {
                // a menu of the store: back to the state it had before the first run
                await _menuHelper.RestoreAsync(map, false);
                Count("Cleared menus", 1);
            }
            else
            {
                await _menuService.DeleteMenuAsync(menu);
                Count("Cleared menus", 1);
            }

            await _mapService.DeleteAsync(map);
            context.Step.Succeeded++;
        });
    }

    /// <summary>
    /// One set-based delete of menu items that sit in a menu with a Menu migration map and point at
    /// a blog post, news item, category, product, topic, manufacturer or vendor that no longer
    /// exists. Items with other entity names or no entity id stay. Targets are found only once the
    /// entities are deleted, so it runs at the end of catalog clearing.
    /// </summary>
    protected async Task DeleteMenuItemsOfDeletedEntitiesAsync()
    {
        var deleted = await _dataProvider.GetTable<MenuItem>().Where(item => item.EntityId != null
                && _dataProvider.GetTable<MigrationMap>().Any(map => map.NopEntityName == nameof(Menu) && map.NopEntityId == item.MenuId)
                && ((item.EntityName == "BlogPost" && !_dataProvider.GetTable<BlogPost>().Any(entity => entity.Id == item.EntityId))
                    || (item.EntityName == "NewsItem" && !_dataProvider.GetTable<NewsItem>().Any(entity => entity.Id == item.EntityId))
                    || (item.EntityName == "Category" && !_dataProvider.GetTable<Category>().Any(entity => entity.Id == item.EntityId))
                    || (item.EntityName == "Product" && !_dataProvider.GetTable<Product>().Any(entity => entity.Id == item.EntityId))
                    || (item.EntityName == "Topic" && !_dataProvider.GetTable<Topic>().Any(entity => entity.Id == item.EntityId))
                    || (item.EntityName == "Manufacturer" && !_dataProvider.GetTable<Manufacturer>().Any(entity => entity.Id == item.EntityId))
                    || (item.EntityName == "Vendor" && !_dataProvider.GetTable<Vendor>().Any(entity => entity.Id == item.EntityId))))
            .DeleteAsync();

        Count("Menu items of deleted entities deleted", deleted);
    }

    /// <summary>
    /// Loads all Topic and Menu maps for the context's store into memory before the loop, so
    /// removing maps while clearing does not change the list being walked. Each map runs in its own
    /// TryAsync, so one failure does not stop the rest.
    /// </summary>
    protected Task ClearImportedContentAsync(MigrationContext context)
    {
        return TryAsync(context, _phase is null ? "Imported content cleared" : $"{_phase}: Imported content cleared",
            async () =>
            {
                var topicMaps = await _dataProvider.GetTable<MigrationMap>()
                    .Where(map => map.StoreId == context.StoreId
                        && (map.NopEntityName == nameof(Topic) || map.NopEntityName == nameof(Menu))
                        && map.NopEntityId > 0)
                    .ToListAsync();

                foreach (var map in topicMaps)
                {
                    await CheckRequestsAsync(context);

                    if (map.NopEntityName == nameof(Menu))
                        await ClearMenuAsync(context, map);
                    else
                        await ClearTopicAsync(context, map);
                }
            });
    }

    /// <summary>
    /// Clears every row of the sales tables with no filter. Recurring payments, gift cards and
    /// return requests come before orders because they point at orders or order items; then the
    /// Order and Shipment maps and their generic attributes go, and discounts last.
    /// </summary>
    protected async Task ClearSalesAsync(MigrationContext context)
    {
        await DeleteWhereAsync<RecurringPayment>(context, "Recurring payments deleted");
        await DeleteWhereAsync<GiftCard>(context, "Gift cards deleted");
        await DeleteWhereAsync<ReturnRequest>(context, "Return requests deleted");

        var orderItems = _dataProvider.GetTable<OrderItem>();
        var orderNotes = _dataProvider.GetTable<OrderNote>();
        // Items and notes of each batch are removed before that batch of orders; once no orders
        // remain, the order note table is truncated.
        await DeleteWhereAsync<Order>(context, "Orders deleted", null,
            async ids =>
            {
                await orderItems.Where(item => ids.Contains(item.OrderId)).DeleteAsync();
                await orderNotes.Where(note => ids.Contains(note.OrderId)).DeleteAsync();
            },
            async () => await _dataProvider.TruncateAsync<OrderNote>());

        await DeleteTracesAsync<Order>(context, true);
        await DeleteTracesAsync<Shipment>(context, true);
        await DeleteWhereAsync<Discount>(context, "Discounts deleted");
    }

    /// <summary>
    /// Runs as the "Content" phase, so counts from these deletions appear in its summary. Every row
    /// of the blog, news, video, topic and picture tables is deleted, with no filter, before the
    /// orphan cleanup for blog posts, news items and topics.
    /// </summary>
    protected Task ClearContentAsync(MigrationContext context)
    {
        return RunPhaseAsync(context, "Content", async () =>
        {
            await DeleteWhereAsync<BlogPost>(context, "Blog posts deleted");
            await DeleteWhereAsync<NewsItem>(context, "News items deleted");
            await DeleteWhereAsync<Video>(context, "Videos deleted");
            await DeleteWhereAsync<Topic>(context, "Topics deleted");
            await DeleteWhereAsync<Picture>(context, "Topic pictures deleted");
            await DeleteOrphanedRecordsAsync<BlogPost>(context);
            await DeleteOrphanedRecordsAsync<NewsItem>(context);
            await DeleteOrphanedRecordsAsync<Topic>(context);
        });
    }

    /// <summary>
    /// Customer references are collected first, then pictures, downloads and address links are
    /// removed using the id sets. Link tables go before products, and attribute, specification, tag
    /// and filter data follow. Categories, manufacturers and vendors come next, each followed by
    /// its maps and generic attributes. Menu items are cleaned last, after every entity they could
    /// point at is gone.
    /// </summary>
    protected async Task ClearCatalogAsync(MigrationContext context)
    {
        await TryAsync(context, "Migrated customer address links cleared", async () => await CollectCustomerReferencesAsync(context));
        await DeletePicturesAsync(context);
        await DeleteDownloadsAsync(context);
        await DeleteAddressesAsync(context);

        // Related and cross-sell links are deleted before the products they refer to.
        await DeleteWhereAsync<RelatedProduct>(context, "Related products deleted");
        await DeleteWhereAsync<CrossSellProduct>(context, "Cross-sell products deleted");
        await DeleteWhereAsync<Product>(context, "Products deleted");
        await DeleteTracesAsync<Product>(context, true);

        // For attribute mappings, attribute values and specification attributes only the migration
        // maps are removed here.
        await DeleteTracesAsync<ProductAttributeMapping>(context);
        await DeleteTracesAsync<ProductAttributeValue>(context);
        await DeleteTracesAsync<ProductSpecificationAttribute>(context);
        await DeleteWhereAsync<ProductTag>(context, "Product tags deleted");
        await DeleteTracesAsync<ProductTag>(context);
        await DeleteWhereAsync<ProductAttribute>(context, "Product attributes deleted");
        await DeleteTracesAsync<ProductAttribute>(context);
        await DeleteTracesAsync<PredefinedProductAttributeValue>(context);
        await DeleteWhereAsync<SpecificationAttribute>(context, "Specification attributes deleted");
        await DeleteWhereAsync<SpecificationAttributeGroup>(context, "Specification attribute groups deleted");
        await DeleteTracesAsync<SpecificationAttribute>(context);
        await DeleteTracesAsync<SpecificationAttributeOption>(context);
        await DeleteTracesAsync<SpecificationAttributeGroup>(context);

        await DeleteWhereAsync<FilterLevelValue>(context, "Filter level values deleted");
        await DeleteTracesAsync<FilterLevelValue>(context);
        await DeleteWhereAsync<Category>(context, "Categories deleted");
        await DeleteTracesAsync<Category>(context, true);
        await DeleteWhereAsync<Manufacturer>(context, "Manufacturers deleted");
        await DeleteTracesAsync<Manufacturer>(context, true);
        await DeleteWhereAsync<Vendor>(context, "Vendors deleted");
        await DeleteTracesAsync<Vendor>(context, true);
        await DeleteOrphanedRecordsAsync<Product>(context);
        await DeleteOrphanedRecordsAsync<Category>(context);
        await DeleteOrphanedRecordsAsync<Manufacturer>(context);
        await DeleteOrphanedRecordsAsync<Vendor>(context);
        await DeleteWhereAsync<Warehouse>(context, "Warehouses deleted");
        await DeleteWhereAsync<Video>(context, "Videos deleted");
        await TryAsync(context, "Menu items cleaned", DeleteMenuItemsOfDeletedEntitiesAsync);
    }

    #endregion
}
