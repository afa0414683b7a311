/*
 * Central constants for the plugin: its system name, route and resource identifiers,
 * scheduled-task descriptor, API and rate-limit settings, batch and page sizes, run-lock timing,
 * entity names, order custom-value keys, discount literals, cache keys and configuration-page
 * visibility keys. Most members are expression-bodied static properties, so each read builds its
 * value again: every access to a CacheKey property returns a new instance, and ApiBaseUrl reads
 * the environment each time. The get-only auto-properties holding collections are set once, so
 * every read returns the same instance. Only the const members are fixed at compile time.
 */
using System;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;

public class SquarespaceMigrationDefaults
{
    public static string SystemName => "MelveVo.SquarespaceMigrationToolkit";
    public static string ConfigurationRouteName => "Plugin.Misc.SquarespaceMigrationToolkit.Configuration";
    public static string DashboardRouteName => "Plugin.Misc.SquarespaceMigrationToolkit.Dashboard";
    public static string ResourcePrefix => "Plugins.MelveVo.SquarespaceMigrationToolkit.";

    /// <summary>
    /// Name is composed from SystemName, giving
    /// "Task.MelveVo.SquarespaceMigrationToolkit.Heartbeat". Type is an assembly-qualified name in
    /// the form "namespace.type, assembly", so renaming or moving that class breaks this string
    /// silently. Seconds is 300, five minutes.
    /// </summary>
    public static (string Name, string Type, int Seconds) WatchdogTask =>
        ("Task." + SystemName + ".Heartbeat", "MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.MigrationWatchdogTask, MelveVo.Plugin.Misc.SquarespaceMigrationToolkit", 300);

    public static string DocumentationUrl => "https://melvevo.com/migration-toolkits/squarespace-migration-toolkit";

    /// <summary>
    /// These three are const, so their values are copied into calling code at compile time, unlike
    /// the static properties around them.
    /// </summary>
    public const int KeyMaxLength = 255;
    public const int PathMaxLength = 2000;
    /// <summary>
    /// 209715200 bytes is 200 × 1024 × 1024, that is 200 MiB.
    /// </summary>
    public const long MaxUploadBytes = 209715200L;
    /// <summary>
    /// The property pattern rejects both an unset variable (null) and an empty one, so either falls
    /// back to the default base address; a value such as "x" is used as is, with no trailing-slash
    /// check.
    /// </summary>
    public static string ApiBaseUrl => Environment.GetEnvironmentVariable("SQUARESPACE_API_URL") is { Length: > 0 } url ? url : "https://api.squarespace.com/";
    /// <summary>
    /// SystemName is interpolated here, so renaming the plugin changes the User-Agent as well.
    /// </summary>
    public static string UserAgent => $"Mozilla/5.0 (compatible; {SystemName}/100)";
    public static int RequestTimeoutSeconds => 120;
    public static int MaxAttemptsPerRequest => 5;
    public static int RateLimitCooldownSeconds => 60;
    public static int HardRateLimitPerMinute => 300;
    public static int MinRateLimitPerMinute => 60;

    public static int PageSize => 50;
    public static int DiscountsPageSize => 200;
    public static int GetProductsChunk => 50;
    public static int GetProductsSmallChunk => 20;
    public static int PreviewMaxPages => 40;

    public static string RunLockKey => "pres_sq_migration_run";
    public static TimeSpan RunLockExpiration => TimeSpan.FromMinutes(10);
    public static TimeSpan HeartbeatInterval => TimeSpan.FromSeconds(30);
    public static TimeSpan StartWait => TimeSpan.FromSeconds(10);
    public static int StagingInsertBatch => 500;
    public static int LoadBatchProducts => 100;
    public static int LoadBatchCustomers => 200;
    public static int LoadBatchOrders => 50;
    public static int LoadBatchDefault => 200;
    public static int SqlInChunk => 500;
    public static int ErrorThresholdMinimumProcessed => 20;
    public static int DryRunSamples => 20;
    public static int MaxLoggedBodyLength => 100000;
    /// <summary>
    /// Invariant culture keeps number and date text the same on any server locale, so "0.00" always
    /// gives a dot decimal separator.
    /// </summary>
    public static System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.InvariantCulture;

    public static string[] DroppedQueryKeys { get; } = ["format", "quality", "scale", "_ft_", "_testPageVariantName", "stop"];
    public static string[] SquarespaceImageHosts { get; } = ["images.squarespace-cdn.com", "assets.squarespace.com", "static.squarespace.com"];
    /// <summary>
    /// OrdinalIgnoreCase makes lookups ignore case, so ".PDF" and ".Mp4" match the lowercase
    /// entries.
    /// </summary>
    public static ISet<string> NonImageAssetExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf", ".zip", ".mp3", ".mp4", ".m4v", ".mov", ".webm" };

    /// <summary>
    /// The .invalid top-level domain is reserved and never resolves, so addresses built on it
    /// cannot reach a real mailbox.
    /// </summary>
    public static string PlaceholderEmailDomain => "squarespace.invalid";
    public static string PlaceholderSkuPrefix => "SQ-";
    /// <summary>
    /// The payment and shipping system names are both equal to SystemName, so both follow any
    /// change to it.
    /// </summary>
    public static string PaymentMethodSystemName => SystemName;
    public static string PaymentMethodGatewayPrefix => "Payments.SquarespaceOrderHistory";
    public static string ShippingRateComputationMethodSystemName => SystemName;
    public static string CustomerEntityName => "Customer";
    public static string AddressEntityName => "Address";
    public static string NewsLetterSubscriptionEntityName => "NewsLetterSubscription";
    public static string ProductEntityName => "Product";
    public static string ProductAttributeCombinationEntityName => "ProductAttributeCombination";
    public static string OrderEntityName => "Order";
    public static string OrderItemEntityName => "OrderItem";
    public static string ShipmentEntityName => "Shipment";
    public static string OrderOriginalNumberCustomValueKey => "Squarespace order number";
    public static string OrderFulfillmentStatusCustomValueKey => "Squarespace fulfillment status";
    public static string OrderSourceCustomValueKey => "Squarespace channel";
    public static string OrderGatewayCustomValueKey => "Squarespace payment gateway";
    public static string MoneyFormat => "0.00";
    public static string MeasureKilogramSystemKeyword => "kg";
    public static string StockHistoryMessage => "Squarespace migration";
    public static string BagMissingProductCounts => "inventory:missing-products";
    /// <summary>
    /// Unlike the properties above, these discount literals are const and can serve as case labels
    /// in switch statements and as attribute arguments.
    /// </summary>
    public const string DiscountTypePromotion = "PROMOTION";
    public const string DiscountTypeCode = "CODE";
    public const string DiscountTypeSales = "SALES";
    public const string TriggerCodeRequired = "CODE_REQUIRED";
    public const string TriggerAutomatic = "AUTOMATIC";
    public const string DiscountRuleTypeSale = "SALE";
    public const string CriteriaCategory = "CATEGORY";
    public const string CriteriaAllProducts = "ALL_PRODUCTS";
    public const string DiscountStatusPast = "PAST";
    public const string DiscountEntityName = "Discount";
    public const string ExtraKeyType = "type";
    public const string ExtraKeyTrigger = "trigger";
    public const string ExtraKeyCriteria = "criteria";
    public const string ExtraKeyCode = "code";
    public const string ExtraKeyActive = "active";
    public static string PageTopicSystemNamePrefix => "SquarespaceMigrationToolkit:";
    /// <summary>
    /// The tuple lists three topic system names in the order shipping, returns, privacy. Callers
    /// read them by element name, so renaming an element breaks those callers.
    /// </summary>
    public static (string Shipping, string Returns, string Privacy) PolicyTopicSystemNames =>
        ("ShippingInfo", "ReturnPolicy", "PrivacyInfo");
    public static string SquarespacePublishedMarker => "publish";
    public static string TopicEntityType => "Topic";
    public static string OldSlugField => "Slug";
    /// <summary>
    /// Used as a composite format string, so string.Format(Culture, ReservedSlugSuffixFormat, 2)
    /// yields "-2".
    /// </summary>
    public static string ReservedSlugSuffixFormat => "-{0}";
    public static int NewSlugMaxLength => 200;
    public static string UploadFolder => "plugins/melvevo.squarespacemigrationtoolkit";
    public static string SiteExportFileName => "squarespace_site_export.json";
    public static string ProductsCsvFileName => "products.csv";
    /// <summary>
    /// The underscore is only a digit separator; the value is 500000.
    /// </summary>
    public static int MaxUrlMappingsLength => 500_000;
    public static string ShipmentTrackingUrlAttribute => "Squarespace.TrackingUrl";
    public static string PasswordRecoverySentAttribute => "Squarespace.PasswordRecoverySent";
    public static string PasswordRecoveryPendingAttribute => "Squarespace.PasswordRecoveryPending";
    public static string MaskedValue => "********";
    /// <summary>
    /// 301 is the HTTP status for a permanent move and 302 for a temporary redirect.
    /// </summary>
    public static int RecommendedMigrationStatusCode => 301;
    public static int RecommendedNoMigrationStatusCode => 302;

    /// <summary>
    /// The {0} placeholder is filled per old path, so each path gets its own cache entry.
    /// </summary>
    public static CacheKey RedirectCacheKey => new("presences.MelveVo.SquarespaceMigrationToolkit.redirect.by.oldpath.{0}");
    /// <summary>
    /// The structured slug key takes three format arguments and the path key below takes two; the
    /// wildcard key has none, so a single entry holds all wildcards.
    /// </summary>
    public static CacheKey RedirectSlugCacheKey => new("presences.MelveVo.SquarespaceMigrationToolkit.redirect.structured.slugs.{0}-{1}-{2}");
    public static CacheKey RedirectPathCacheKey => new("presences.MelveVo.SquarespaceMigrationToolkit.redirect.structured.paths.{0}-{1}");
    public static CacheKey RedirectWildcardCacheKey => new("presences.MelveVo.SquarespaceMigrationToolkit.redirect.structured.wildcards");
    /// <summary>
    /// This prefix and the connection and upload prefixes below are the same string, and every
    /// CacheKey in this class starts with it, so any one of them matches redirect, connection and
    /// upload entries alike.
    /// </summary>
    public static string RedirectCachePrefix => "presences.MelveVo.SquarespaceMigrationToolkit.";

    public static CacheKey ConnectionCacheKey => new("presences.MelveVo.SquarespaceMigrationToolkit.connection.summary");
    public static string ConnectionCachePrefix => "presences.MelveVo.SquarespaceMigrationToolkit.";

    public static CacheKey UploadCacheKey => new("presences.MelveVo.SquarespaceMigrationToolkit.archive.{0}-{1}");
    public static string UploadCachePrefix => "presences.MelveVo.SquarespaceMigrationToolkit.";

    /// <summary>
    /// These keys start with the same text as ResourcePrefix but are written out in full, so
    /// changing ResourcePrefix does not change them.
    /// </summary>
    public static string HideConnectionBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.ApiConnection.Hidden";
    public static string HideCatalogBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.CatalogOptions.Hidden";
    public static string HideCustomersBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.CustomerOptions.Hidden";
    public static string HideOrdersBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.OrderOptions.Hidden";
    public static string HideContentBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.ContentTransfer.Hidden";
    public static string HideJobBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.MigrationJob.Hidden";
    public static string HideDebugBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.DebugOptions.Hidden";
    public static string HideMapSearchBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.MigratedPagesSearch.Hidden";
    public static string HideRedirectSearchBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.RedirectsSearch.Hidden";
    public static string HideLogSearchBlock => "Plugins.MelveVo.SquarespaceMigrationToolkit.ConfigurePage.ErrorLogSearch.Hidden";
}
