/*
 * Reverses a Squarespace import by walking the stored migration maps of that import and undoing
 * each mapped nopCommerce entity. Depending on the map, it deletes what the import created,
 * restores an overwritten topic body or menu, or only drops the link. UndoAsync reads the run
 * options, prepares the Undo step, cancels superseded paused or interrupted imports and removes
 * remembered redirects. It then calls UndoTypesAsync once per group of entity types, in a fixed
 * order that handles shipments before orders, orders and addresses before customers and pictures
 * before products. UndoTypesAsync pages through the maps, hands each to a per-type undo method and
 * tallies the outcome on the shared context step. It then deletes the processed maps and saves
 * progress, checking cancel and pause requests on every batch.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Blogs;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Topics;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

/// <summary>
/// Keeps no per-run state of its own; everything about the current undo lives in the
/// MigrationContext passed in, whose Step is set by UndoAsync and then counted on by
/// UndoTypesAsync.
/// </summary>
public class MigrationUndoService
{
    #region Fields

    protected readonly IAddressService _addressService;
    protected readonly IBlogService _blogService;
    protected readonly ICategoryService _categoryService;
    protected readonly ICustomerService _customerService;
    protected readonly IDiscountService _discountService;
    protected readonly IDownloadService _downloadService;
    protected readonly IOrderService _orderService;
    protected readonly IPictureService _pictureService;
    protected readonly IProductService _productService;
    /// <summary>
    /// The repositories are used for predicate deletes: removing rows outright after a service
    /// delete, and clearing generic attributes, URL records, localized properties, store mappings
    /// and subscriptions by entity id.
    /// </summary>
    protected readonly IRepository<Address> _addressRepository;
    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    protected readonly IRepository<NewsLetterSubscription> _newsLetterSubscriptionRepository;
    protected readonly IRepository<Order> _orderRepository;
    protected readonly IRepository<OrderItem> _orderItemRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<StoreMapping> _storeMappingRepository;
    protected readonly IRepository<UrlRecord> _urlRecordRepository;
    protected readonly IShipmentService _shipmentService;
    /// <summary>
    /// Cleared wholesale once at the end of UndoAsync, after all deletes and restores, not per
    /// entity.
    /// </summary>
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly ITopicService _topicService;
    protected readonly MenuHelper _menuHelper;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationRunService _runService;

    #endregion

    #region Ctor
    public MigrationUndoService(IAddressService addressService,
        IBlogService blogService,
        ICategoryService categoryService,
        ICustomerService customerService,
        IDiscountService discountService,
        IDownloadService downloadService,
        IOrderService orderService,
        IPictureService pictureService,
        IProductService productService,
        IRepository<Address> addressRepository,
        IRepository<Category> categoryRepository,
        IRepository<Customer> customerRepository,
        IRepository<GenericAttribute> genericAttributeRepository,
        IRepository<LocalizedProperty> localizedPropertyRepository,
        IRepository<NewsLetterSubscription> newsLetterSubscriptionRepository,
        IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<Product> productRepository,
        IRepository<StoreMapping> storeMappingRepository,
        IRepository<UrlRecord> urlRecordRepository,
        IShipmentService shipmentService,
        IStaticCacheManager staticCacheManager,
        ITopicService topicService,
        MenuHelper menuHelper,
        MigrationLogService logService,
        MigrationMapService mapService,
        MigrationRedirectService redirectService,
        MigrationRunService runService)
    {
        _addressService = addressService;
        _blogService = blogService;
        _categoryService = categoryService;
        _customerService = customerService;
        _discountService = discountService;
        _downloadService = downloadService;
        _orderService = orderService;
        _pictureService = pictureService;
        _productService = productService;
        _addressRepository = addressRepository;
        _categoryRepository = categoryRepository;
        _customerRepository = customerRepository;
        _genericAttributeRepository = genericAttributeRepository;
        _localizedPropertyRepository = localizedPropertyRepository;
        _newsLetterSubscriptionRepository = newsLetterSubscriptionRepository;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _productRepository = productRepository;
        _storeMappingRepository = storeMappingRepository;
        _urlRecordRepository = urlRecordRepository;
        _shipmentService = shipmentService;
        _staticCacheManager = staticCacheManager;
        _topicService = topicService;
        _menuHelper = menuHelper;
        _logService = logService;
        _mapService = mapService;
        _redirectService = redirectService;
        _runService = runService;
    }

    #endregion

    #region Nested types

    /// <summary>
    /// Outcome of undoing one map. UndoTypesAsync counts Deleted as succeeded, Restored as updated
    /// and anything else as skipped. Unlinked means the nopCommerce entity is left as it is and
    /// only the map is removed.
    /// </summary>
    protected enum UndoAction
    {
        Deleted,
        Restored,
        Unlinked
    }

    #endregion

    #region Methods

    /// <summary>
    /// With a map, the entry is tagged with its entity type, source key and nop id; without one the
    /// id is logged as 0. Every entry is filed under the Undo step of the current run.
    /// </summary>
    protected Task LogAsync(MigrationContext context, MigrationLogLevel level, string message,
        string details = null, MigrationMap map = null)
    {
        return _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Undo, level, message,
            details, map?.EntityType, map?.SourceKey, map?.NopEntityId ?? 0);
    }

    /// <summary>
    /// Persists the step counters first, then reloads the stored cancel and pause flags into the
    /// in-memory run. Because of that, UpdateRunAsync saves the current requests rather than values
    /// loaded earlier. It also stamps the heartbeat on both run and context; UndoTypesAsync
    /// measures the save interval from the context value.
    /// </summary>
    protected async Task SaveProgressAsync(MigrationContext context)
    {
        await _runService.UpdateStepAsync(context.Step);

        var (cancel, pause) = await _runService.GetRequestsAsync(context.Run.Id);
        context.Run.CancelRequested = cancel;
        context.Run.PauseRequested = pause;
        context.Run.HeartbeatUtc = DateTime.UtcNow;
        context.Run.CurrentStepTypeId = (int)MigrationStepType.Undo;
        context.LastHeartbeatUtc = DateTime.UtcNow;

        await _runService.UpdateRunAsync(context.Run);
    }

    /// <summary>
    /// Throws rather than returning a flag, so a request unwinds out of UndoTypesAsync, which calls
    /// this outside its per-map try block. A stored cancel wins over pause when both are set.
    /// </summary>
    protected async Task CheckRequestsAsync(MigrationContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();

        var (cancel, pause) = await _runService.GetRequestsAsync(context.Run.Id);

        if (cancel)
            throw new MigrationCancelledException();

        if (pause)
            throw new MigrationPausedException();
    }

    /// <summary>
    /// Keyset paging by map id. afterId starts at 0 and becomes the id of the last map of each
    /// batch, so failed maps that stay in storage are not fetched again within this call. For
    /// example, a batch ending at id 104 makes the next query start after 104. The undo delegate
    /// decides the outcome for each map; this method only counts, logs and deletes.
    /// </summary>
    protected async Task UndoTypesAsync(MigrationContext context, int undoRunId, SquarespaceEntityType[] entityTypes,
        Func<MigrationMap, Task<UndoAction>> undo)
    {
        var step = context.Step;
        var afterId = 0;

        while (true)
        {
            // Requests are checked once per batch before loading; inside the batch only the
            // cancellation token is checked.
            await CheckRequestsAsync(context);

            var maps = await _mapService.GetForUndoAsync(undoRunId, context.StoreId, entityTypes, afterId,
                SquarespaceMigrationDefaults.LoadBatchDefault);

            // When no maps match, the method returns without touching the counters or saving
            // progress.
            if (!maps.Any())
                break;

            // Collects ids only of maps whose undo completed without throwing; failed maps are not
            // deleted and remain in storage.
            var undone = new List<int>();

            foreach (var map in maps)
            {
                context.CancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Any outcome other than Deleted or Restored, i.e. Unlinked, falls to the
                    // default branch and counts as skipped.
                    switch (await undo(map))
                    {
                        case UndoAction.Deleted:
                            step.Succeeded++;
                            break;
                        case UndoAction.Restored:
                            step.Updated++;
                            break;
                        default:
                            step.Skipped++;
                            break;
                    }

                    undone.Add(map.Id);
                }
                catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
                {
                    // Only cancellation from the run's own token is rethrown to stop the run. An
                    // OperationCanceledException raised while that token is not cancelled falls to
                    // the handler below and counts as a failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failure is counted and logged with the full exception text, and the loop
                    // moves on to the next map.
                    step.Failed++;
                    await LogAsync(context, MigrationLogLevel.Error, $"{map.NopEntityName} {map.NopEntityId} ({map.EntityType} {map.SourceKey}) nevráceno: {ex.Message}",
                        ex.ToString(), map);
                }

                // Processed counts every map, failed ones included, so it equals Succeeded +
                // Updated + Skipped + Failed for this step.
                step.Processed++;

                // A mid-batch save happens only when the heartbeat interval has passed since the
                // last save; SaveProgressAsync resets LastHeartbeatUtc.
                if (DateTime.UtcNow - context.LastHeartbeatUtc > SquarespaceMigrationDefaults.HeartbeatInterval)
                    await SaveProgressAsync(context);
            }

            // Maps are deleted once per batch, after the whole batch. An exception thrown
            // mid-batch leaves all of that batch's maps in storage.
            await _mapService.DeleteAsync(undone.ToArray());

            afterId = maps[^1].Id;
            // The message names the types of the current call, e.g. "Order" or "OrderLineItem,
            // Transaction".
            step.Message = $"Vráceno: {string.Join(", ", entityTypes)}";
            await SaveProgressAsync(context);
        }
    }

    /// <summary>
    /// Deletes the URL records of an entity and, on hard delete, its localized properties and store mappings
    /// </summary>
    protected async Task DeleteTracesAsync(string entityName, int entityId, bool hardDelete)
    {
        // entityName is also matched as LocaleKeyGroup and as the store-mapping entity name, so
        // callers pass the nameof of the entity class.
        await _urlRecordRepository.DeleteAsync(u => u.EntityName == entityName && u.EntityId == entityId);

        if (!hardDelete)
            return;

        await _localizedPropertyRepository.DeleteAsync(l => l.LocaleKeyGroup == entityName && l.EntityId == entityId);
        await _storeMappingRepository.DeleteAsync(m => m.EntityName == entityName && m.EntityId == entityId);
    }

    /// <summary>
    /// ProductImage maps are owned by a product; every other type, ContentImage included, maps to
    /// ContentImage. The result is used to look up the parent's map.
    /// </summary>
    protected static SquarespaceEntityType GetPictureOwnerType(MigrationMap map)
    {
        return map.EntityType == SquarespaceEntityType.ProductImage
            ? SquarespaceEntityType.Product
            : SquarespaceEntityType.ContentImage;
    }

    /// <summary>
    /// Tells whether a parent entity was itself created by the import, via its own map. Id 0 means
    /// no parent and returns false without a lookup, and a parent with no map also yields false.
    /// </summary>
    protected async Task<bool> IsCreatedByPluginAsync(int storeId, SquarespaceEntityType entityType, int nopEntityId)
    {
        if (nopEntityId == 0)
            return false;

        var map = await _mapService.GetByNopIdAsync(storeId, entityType, nopEntityId);

        return map?.CreatedByPlugin ?? false;
    }

    /// <summary>
    /// Shipments are removed only on hard undo and only when the import created them; a soft undo
    /// leaves them and just drops the map. Their generic attributes are removed first.
    /// </summary>
    protected async Task<UndoAction> UndoShipmentAsync(MigrationMap map, bool hardDelete)
    {
        if (!hardDelete || !map.CreatedByPlugin)
            return UndoAction.Unlinked;

        var shipment = await _shipmentService.GetShipmentByIdAsync(map.NopEntityId);

        if (shipment == null)
            return UndoAction.Unlinked;

        await _genericAttributeRepository.DeleteAsync(g =>
            g.KeyGroup == nameof(Shipment) && g.EntityId == shipment.Id);
        await _shipmentService.DeleteShipmentAsync(shipment);

        return UndoAction.Deleted;
    }

    /// <summary>
    /// The order is soft-deleted through the service unless it already is, so a repeated undo of an
    /// already soft-deleted order goes straight to the hard part.
    /// </summary>
    protected async Task<UndoAction> UndoOrderAsync(MigrationMap map, bool hardDelete)
    {
        var order = map.CreatedByPlugin ? await _orderService.GetOrderByIdAsync(map.NopEntityId) : null;

        if (order == null)
            return UndoAction.Unlinked;

        if (!order.Deleted)
            await _orderService.DeleteOrderAsync(order);

        if (!hardDelete)
            return UndoAction.Deleted;

        // Null shipping or pickup ids become 0 and are filtered out, and shared ids collapse. For
        // example, billing 7, shipping 7 and pickup null give [7].
        var addressIds = new[] { order.BillingAddressId, order.ShippingAddressId ?? 0, order.PickupAddressId ?? 0 }
            .Where(id => id > 0)
            .Distinct()
            .ToArray();

        await _genericAttributeRepository.DeleteAsync(g =>
            g.KeyGroup == nameof(Order) && g.EntityId == order.Id);

        // Attributes of every shipment of the order are removed here, including shipments that
        // have no map of their own.
        var shipmentIds = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id)).Select(shipment => shipment.Id).ToArray();

        if (shipmentIds.Any())
            await _genericAttributeRepository.DeleteAsync(g =>
                g.KeyGroup == nameof(Shipment) && shipmentIds.Contains(g.EntityId));

        // The order row goes before its addresses; the address ids were read from the order
        // beforehand.
        await _orderRepository.DeleteAsync(o => o.Id == order.Id);

        if (addressIds.Any())
            await _addressRepository.DeleteAsync(a => addressIds.Contains(a.Id));

        return UndoAction.Deleted;
    }

    /// <summary>
    /// A discount created by the import is deleted on both soft and hard undo; there is no
    /// hard-only step.
    /// </summary>
    protected async Task<UndoAction> UndoDiscountAsync(MigrationMap map)
    {
        var discount = map.CreatedByPlugin ? await _discountService.GetDiscountByIdAsync(map.NopEntityId) : null;

        if (discount == null)
            return UndoAction.Unlinked;

        await _discountService.DeleteDiscountAsync(discount);

        return UndoAction.Deleted;
    }

    /// <summary>
    /// On soft undo, an address whose customer profile was also created by the import is left
    /// alone; that customer is only soft-deleted later in the Profile pass and keeps it. Otherwise
    /// the address is detached from its customer and deleted.
    /// </summary>
    protected async Task<UndoAction> UndoAddressAsync(MigrationMap map, int storeId, bool hardDelete)
    {
        if (!map.CreatedByPlugin)
            return UndoAction.Unlinked;

        if (await IsCreatedByPluginAsync(storeId, SquarespaceEntityType.Profile, map.ParentNopEntityId) && !hardDelete)
            return UndoAction.Unlinked;

        var address = await _addressService.GetAddressByIdAsync(map.NopEntityId);

        if (address == null)
            return UndoAction.Unlinked;

        // A parent id of 0 or below means the address has no customer to detach from.
        var customer = map.ParentNopEntityId <= 0
            ? null
            : await _customerService.GetCustomerByIdAsync(map.ParentNopEntityId);

        if (customer != null)
        {
            // Detaching before the delete keeps the customer's address list from pointing at a
            // removed address.
            await _customerService.RemoveCustomerAddressAsync(customer, address);
            await _customerService.UpdateCustomerAsync(customer);
        }

        await _addressService.DeleteAddressAsync(address);

        return UndoAction.Deleted;
    }

    /// <summary>
    /// Serves both OrderCustomer and Profile maps. A map whose nop entity is a newsletter
    /// subscription points at a subscription row instead of a customer.
    /// </summary>
    protected async Task<UndoAction> UndoCustomerAsync(MigrationContext context, MigrationMap map, bool hardDelete)
    {
        if (map.NopEntityName == nameof(NewsLetterSubscription))
        {
            if (!map.CreatedByPlugin)
                return UndoAction.Unlinked;

            var subscriptionId = map.NopEntityId;

            // DeleteAsync returns the number of rows removed; 0, for example when the row is
            // already gone, is reported as Unlinked.
            return await _newsLetterSubscriptionRepository.DeleteAsync(s => s.Id == subscriptionId) > 0
                ? UndoAction.Deleted
                : UndoAction.Unlinked;
        }

        var customer = map.CreatedByPlugin ? await _customerService.GetCustomerByIdAsync(map.NopEntityId) : null;

        // System accounts are never deleted, even when a map marks them as created by the import.
        if (customer == null || customer.IsSystemAccount)
            return UndoAction.Unlinked;

        var email = customer.Email;
        var storeId = map.StoreId;

        // The subscription is removed only when the map records a newsletter flag, and it is
        // matched by the customer's email and the map's store.
        if (!string.IsNullOrEmpty(email) && CustomerMigrator.ReadNewsletterFlag(map))
            await _newsLetterSubscriptionRepository.DeleteAsync(s => s.Email == email && s.StoreId == storeId);

        // Checked before the delete because a customer with orders must not lose its row.
        var customerHasOrders = await _orderRepository.Table.AnyAsync(o => o.CustomerId == customer.Id);

        if (!customer.Deleted)
            await _customerService.DeleteCustomerAsync(customer);

        // With orders, the customer stays soft-deleted and a warning is logged; the map still
        // counts as Deleted. Without orders, hard undo removes the attributes and then the row.
        if (hardDelete && customerHasOrders)
        {
            await LogAsync(context, MigrationLogLevel.Warning,
                $"Zákazníka {email} se nepodařilo zcela smazat - má objednávky; je mu zakázáno přihlašování.",
                null, map);
        }
        else if (hardDelete)
        {
            await _genericAttributeRepository.DeleteAsync(g =>
                g.KeyGroup == nameof(Customer) && g.EntityId == customer.Id);
            await _customerRepository.DeleteAsync(c => c.Id == customer.Id);
        }

        return UndoAction.Deleted;
    }

    protected async Task<UndoAction> UndoCommentAsync(MigrationMap map)
    {
        // A comment created by the import is deleted on both soft and hard undo.
        var comment = map.CreatedByPlugin ? await _blogService.GetBlogCommentByIdAsync(map.NopEntityId) : null;

        if (comment == null)
            return UndoAction.Unlinked;

        await _blogService.DeleteBlogCommentAsync(comment);

        return UndoAction.Deleted;
    }

    protected async Task<UndoAction> UndoBlogPostAsync(MigrationMap map, bool hardDelete)
    {
        var post = map.CreatedByPlugin ? await _blogService.GetBlogPostByIdAsync(map.NopEntityId) : null;

        if (post == null)
            return UndoAction.Unlinked;

        // The post is deleted through the service first; its traces then follow the hardDelete
        // rule.
        await _blogService.DeleteBlogPostAsync(post);

        await DeleteTracesAsync(nameof(BlogPost), post.Id, hardDelete);

        return UndoAction.Deleted;
    }

    protected async Task<UndoAction> UndoTopicAsync(MigrationMap map, bool hardDelete)
    {
        // Loaded regardless of CreatedByPlugin, because topics that existed before the import can
        // be restored rather than deleted.
        var topic = await _topicService.GetTopicByIdAsync(map.NopEntityId);

        if (topic == null)
            return UndoAction.Unlinked;

        if (map.CreatedByPlugin)
        {
            await _topicService.DeleteTopicAsync(topic);
            await DeleteTracesAsync(nameof(Topic), topic.Id, hardDelete);

            return UndoAction.Deleted;
        }

        // For a topic that existed before the import, ExtraJson is expected to hold its previous
        // body under the "Body" key. Empty JSON, a non-object, or a missing or non-value entry
        // gives Unlinked. Invalid JSON, or a value that is not a string, throws and counts as
        // failed.
        var extra = string.IsNullOrEmpty(map.ExtraJson) ? null : JsonNode.Parse(map.ExtraJson) as JsonObject;

        if (extra?[nameof(Topic.Body)] is not JsonValue body)
            return UndoAction.Unlinked;

        topic.Body = body.GetValue<string>();

        await _topicService.UpdateTopicAsync(topic);

        return UndoAction.Restored;
    }

    /// <summary>
    /// singleRun is true when UndoAsync was given a specific run id. MenuHelper reports whether
    /// something was restored, which maps to Restored or Unlinked.
    /// </summary>
    protected async Task<UndoAction> UndoMenuAsync(MigrationMap map, bool singleRun)
    {
        return await _menuHelper.RestoreAsync(map, singleRun) ? UndoAction.Restored : UndoAction.Unlinked;
    }

    protected async Task<UndoAction> UndoPictureAsync(MigrationMap map, int storeId, bool hardDelete)
    {
        // Only maps that created a Picture row are acted on; maps pointing at another entity name
        // are unlinked.
        if (!map.CreatedByPlugin || map.NopEntityName != nameof(Picture))
            return UndoAction.Unlinked;

        // On soft undo, a picture whose owner was created by the import is kept and only unlinked;
        // hard undo deletes it regardless of the owner.
        if (!hardDelete && await IsCreatedByPluginAsync(storeId, GetPictureOwnerType(map), map.ParentNopEntityId))
            return UndoAction.Unlinked;

        var picture = await _pictureService.GetPictureByIdAsync(map.NopEntityId);

        if (picture == null)
            return UndoAction.Unlinked;

        await _pictureService.DeletePictureAsync(picture);

        return UndoAction.Deleted;
    }

    protected async Task<UndoAction> UndoDownloadAsync(MigrationMap map, int storeId, bool hardDelete)
    {
        if (!map.CreatedByPlugin || map.NopEntityName != nameof(Download))
            return UndoAction.Unlinked;

        // Same rule as for pictures, except that the owner of a download is always looked up as a
        // Product.
        if (!hardDelete && await IsCreatedByPluginAsync(storeId, SquarespaceEntityType.Product, map.ParentNopEntityId))
            return UndoAction.Unlinked;

        var download = await _downloadService.GetDownloadByIdAsync(map.NopEntityId);

        if (download == null)
            return UndoAction.Unlinked;

        await _downloadService.DeleteDownloadAsync(download);

        return UndoAction.Deleted;
    }

    protected async Task<UndoAction> UndoProductAsync(MigrationContext context, MigrationMap map, bool hardDelete)
    {
        // PlaceholderProduct maps also arrive here; only maps that created a Product row are acted
        // on.
        var product = map.CreatedByPlugin && map.NopEntityName == nameof(Product)
            ? await _productService.GetProductByIdAsync(map.NopEntityId)
            : null;

        if (product == null)
            return UndoAction.Unlinked;

        // The product is soft-deleted unless it already is, so a repeated undo goes straight to
        // the traces and the hard part.
        if (!product.Deleted)
            await _productService.DeleteProductAsync(product);

        await DeleteTracesAsync(nameof(Product), product.Id, hardDelete);

        if (!hardDelete)
            return UndoAction.Deleted;

        // A product referenced by any order item keeps its row; a warning is logged and the map
        // still counts as Deleted.
        var productInOrder = await _orderItemRepository.Table.AnyAsync(o => o.ProductId == product.Id);

        if (productInOrder)
        {
            await LogAsync(context, MigrationLogLevel.Warning,
                $"Produkt {product.Name} se nepodařilo zcela smazat - je v objednávkách; je mu zakázáno zobrazování v katalogu.",
                null, map);

            return UndoAction.Deleted;
        }

        await _productRepository.DeleteAsync(p => p.Id == product.Id);

        return UndoAction.Deleted;
    }

    /// <summary>
    /// CsvCategory and StorePage maps both end here. The category is soft-deleted through the
    /// service, then its traces are removed, and on hard undo the row itself is deleted.
    /// </summary>
    protected async Task<UndoAction> UndoCategoryAsync(MigrationMap map, bool hardDelete)
    {
        var category = map.CreatedByPlugin ? await _categoryService.GetCategoryByIdAsync(map.NopEntityId) : null;

        if (category == null)
            return UndoAction.Unlinked;

        if (!category.Deleted)
            await _categoryService.DeleteCategoryAsync(category);

        await DeleteTracesAsync(nameof(Category), category.Id, hardDelete);

        if (hardDelete)
            await _categoryRepository.DeleteAsync(c => c.Id == category.Id);

        return UndoAction.Deleted;
    }
    #endregion

    #region Actions

    /// <summary>
    /// Returns true only when no map failed. Cancel and pause requests surface as exceptions from
    /// the helpers and are not turned into a result here.
    /// </summary>
    public virtual async Task<bool> UndoAsync(MigrationContext context)
    {
        var run = context.Run;
        var storeId = run.StoreId;

        (int undoRunId, bool hardDelete) = MigrationUndoOptions.Read(run.OptionsJson);

        var step = context.Step = await _runService.GetOrCreateStepAsync(run.Id, MigrationStepType.Undo);
        step.Status = MigrationStepStatus.Loading;
        // ??= keeps the start time and expected count a step already carries, so a resumed undo
        // does not reset them.
        step.StartedOnUtc ??= DateTime.UtcNow;
        // Page size 1 is requested only to read TotalCount; an undoRunId of 0 or below counts
        // without a run filter.
        step.Expected ??= (await _mapService.SearchAsync(storeId, null, undoRunId <= 0 ? null : undoRunId, null, 0, 1)).TotalCount;
        step.LastError = null;
        await SaveProgressAsync(context);

        await LogAsync(context, MigrationLogLevel.Info,
            $"Vracím import {(undoRunId <= 0 ? " posledního proběhnutého" : $" id {undoRunId}")} ({(hardDelete ? "včetně úplně smazaných" : "pouze na úrovni propojení se Squarespace")}), záznamů k vrácení: {step.Expected}.");

        // Paused or interrupted imports of this store are marked cancelled: any such run when
        // undoRunId is 0 or below, otherwise only the matching run. The current run is excluded.
        foreach (var undoneRun in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Paused, MigrationRunStatus.Interrupted))
        {
            if (undoneRun.Id != run.Id && undoneRun.Mode == MigrationRunMode.Import && undoneRun.StoreId == storeId &&
                (undoRunId <= 0 || undoneRun.Id == undoRunId))
            {
                await _runService.MarkCancelledAsync(undoneRun.Id);
                await LogAsync(context, MigrationLogLevel.Info,
                    $"Neproběhnutý import ({undoneRun.Status.ToString().ToLowerInvariant()}) id {undoneRun.Id} byl zrušen.");
            }
        }

        // Remembered redirects for the run and store are removed before the maps; the log line is
        // written only when some were deleted.
        var deletedRedirects = await _redirectService.DeleteByRunAsync(undoRunId, storeId);

        if (deletedRedirects > 0)
            await LogAsync(context, MigrationLogLevel.Info, $"Smazáno {deletedRedirects} zapamatovaných přesměrování archivních URL.");

        // Records every type passed to dispatchAsync, so types without a dedicated handler can be
        // swept at the end.
        var handledTypes = new HashSet<SquarespaceEntityType>();

        async Task dispatchAsync(SquarespaceEntityType[] entityTypes, Func<MigrationMap, Task<UndoAction>> undo)
        {
            handledTypes.UnionWith(entityTypes);
            await UndoTypesAsync(context, undoRunId, entityTypes, undo);
        }

        // Types with no handler of their own, such as URL mappings, line items and transactions,
        // are only unlinked: their maps are dropped and nothing in the store changes.
        await dispatchAsync([SquarespaceEntityType.UrlMapping], _ => Task.FromResult(UndoAction.Unlinked));
        // The order below matters. Shipments precede orders, and orders and addresses precede
        // customers. Pictures and downloads are handled before the products that own them and read
        // those products' maps.
        await dispatchAsync([SquarespaceEntityType.OrderFulfillment], map => UndoShipmentAsync(map, hardDelete));
        await dispatchAsync([SquarespaceEntityType.OrderLineItem, SquarespaceEntityType.Transaction], _ => Task.FromResult(UndoAction.Unlinked));
        await dispatchAsync([SquarespaceEntityType.Order], map => UndoOrderAsync(map, hardDelete));
        await dispatchAsync([SquarespaceEntityType.Discount], UndoDiscountAsync);
        await dispatchAsync([SquarespaceEntityType.Comment], UndoCommentAsync);
        await dispatchAsync([SquarespaceEntityType.Post], map => UndoBlogPostAsync(map, hardDelete));
        await dispatchAsync([SquarespaceEntityType.Page], map => UndoTopicAsync(map, hardDelete));
        await dispatchAsync([SquarespaceEntityType.NopMenu], map => UndoMenuAsync(map, undoRunId > 0));
        await dispatchAsync([SquarespaceEntityType.OrderCustomer], map => UndoCustomerAsync(context, map, hardDelete));
        await dispatchAsync([SquarespaceEntityType.ProfileAddress], map => UndoAddressAsync(map, storeId, hardDelete));
        // Profiles come after their addresses, so UndoAddressAsync can still check the profile map
        // before it is deleted.
        await dispatchAsync([SquarespaceEntityType.Profile], map => UndoCustomerAsync(context, map, hardDelete));
        await dispatchAsync([SquarespaceEntityType.ContentImage, SquarespaceEntityType.ProductImage], map => UndoPictureAsync(map, storeId, hardDelete));
        await dispatchAsync([SquarespaceEntityType.DigitalGood], map => UndoDownloadAsync(map, storeId, hardDelete));
        await dispatchAsync([SquarespaceEntityType.ProductVariant, SquarespaceEntityType.ProductOption,
            SquarespaceEntityType.ProductOptionValue, SquarespaceEntityType.InventoryItem], _ => Task.FromResult(UndoAction.Unlinked));
        await dispatchAsync([SquarespaceEntityType.PlaceholderProduct, SquarespaceEntityType.Product],
            map => UndoProductAsync(context, map, hardDelete));
        await dispatchAsync([SquarespaceEntityType.CsvCategory], map => UndoCategoryAsync(map, hardDelete));
        await dispatchAsync([SquarespaceEntityType.StorePage], map => UndoCategoryAsync(map, hardDelete));

        // Every enum type not dispatched above is swept with Unlinked, so no map of the run is
        // left behind, even for types added later to the enum.
        var remaining = Enum.GetValues<SquarespaceEntityType>().Except(handledTypes).ToArray();

        if (remaining.Length > 0)
            await UndoTypesAsync(context, undoRunId, remaining, _ => Task.FromResult(UndoAction.Unlinked));

        // Cache clearing happens once after all changes, covering the static cache, the map cache
        // and the redirect cache.
        await _staticCacheManager.ClearAsync();
        _mapService.ClearCache();
        await _redirectService.ClearCacheAsync();

        // The step completes with errors when at least one map failed; skipped maps do not count
        // as errors.
        step.Status = step.Failed > 0 ? MigrationStepStatus.CompletedWithErrors : MigrationStepStatus.Completed;
        step.FinishedOnUtc = DateTime.UtcNow;
        step.Message = $"{step.Succeeded} vráceno, {step.Updated} obnoveno, {step.Skipped} neovlivněno, {step.Failed} chyb.";
        await SaveProgressAsync(context);
        await LogAsync(context, step.Failed > 0 ? MigrationLogLevel.Warning : MigrationLogLevel.Info,
            "Vrácení importu: " + step.Message);

        return step.Failed == 0;
    }
    #endregion
}
