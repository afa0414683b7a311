/*
 * Holds every option of the migration as one nopCommerce settings object, grouped by area from
 * connection through execution. The setting service stores each property as its own setting, so
 * renaming or retyping a property leaves the stored value behind, and the next load falls back to
 * the type default. The plugin's install step writes a value for every property, and its update
 * step reads Version and saves only that property.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit
{
    /// <summary>
    /// Represents plugin settings
    /// </summary>
    public class SquarespaceMigrationSettings : ISettings
    {
        // ── Connection & cadence ───────────────────────────────────────────────
        public bool Enabled { get; set; }
        /// <summary>
        /// SiteUrl and ApiKey are installed as empty strings, not null.
        /// </summary>
        public string SiteUrl { get; set; }
        public string ApiKey { get; set; }
        public ProductsApiVersion ProductsApiVersion { get; set; }
        /// <summary>
        /// Installed as 240.
        /// </summary>
        public int RequestsPerMinute { get; set; }
        public bool LimitToTargetStore { get; set; }

        // ── Categories ────────────────────────────────────────────────────────
        public bool ImportCategories { get; set; }
        public bool MatchExistingCategoriesBySlug { get; set; }
        /// <summary>
        /// Installed as 0, as are DefaultTaxCategoryId, DefaultWarehouseId, TopicTemplateId and
        /// BlogLanguageId.
        /// </summary>
        public int CategoriesParentCategoryId { get; set; }
        public bool ImportCsvCategories { get; set; }

        // ── Products ──────────────────────────────────────────────────────────
        public bool ImportProducts { get; set; }
        public ProductPublishMode ProductPublishMode { get; set; }
        public bool ImportHiddenProducts { get; set; }
        public bool ImportServiceProducts { get; set; }
        public bool ImportGiftCardProducts { get; set; }
        public bool ImportDownloadProducts { get; set; }
        public bool PublishDownloadProductsWithoutFile { get; set; }
        /// <summary>
        /// Installed as MatchExistingProductsBy.None.
        /// </summary>
        public MatchExistingProductsBy MatchExistingProductsBy { get; set; }
        public bool ImportTags { get; set; }
        public bool GenerateShortDescription { get; set; }
        public string ProductSkuForMultiVariant { get; set; }
        public int DefaultTaxCategoryId { get; set; }
        public int DefaultWarehouseId { get; set; }

        // ── Content ───────────────────────────────────────────────────────────
        public bool SanitizeHtml { get; set; }
        public bool UnwrapSquarespaceBlocks { get; set; }
        public ContentImagesMode ContentImagesMode { get; set; }

        // ── Images ────────────────────────────────────────────────────────────
        public bool DownloadImages { get; set; }
        /// <summary>
        /// Installed as 4, with SkipImagesLargerThanMb installed as 20.
        /// </summary>
        public int ImageDownloadParallelism { get; set; }
        public int SkipImagesLargerThanMb { get; set; }
        public bool ImportVariantImagesAsCombinationPictures { get; set; }
        public bool RemoveMissingPictures { get; set; }

        // ── Inventory ─────────────────────────────────────────────────────────
        public bool ImportInventory { get; set; }

        // ── Updates ───────────────────────────────────────────────────────────
        public bool OverwriteExisting { get; set; }
        public bool UpdateOnlyChanged { get; set; }
        public bool OverwriteAdminEditableFields { get; set; }

        // ── Customers & users ────────────────────────────────────────────────
        public bool ImportCustomers { get; set; }
        public bool ImportNonCustomerProfiles { get; set; }
        public bool SubscribeNonCustomerProfiles { get; set; }
        /// <summary>
        /// The install default is RandomPasswordNoEmail, with FixedPassword empty.
        /// </summary>
        public PasswordMode PasswordMode { get; set; }
        public string FixedPassword { get; set; }
        public bool SendPasswordRecoveryOnlyToCustomersWithOrders { get; set; }
        /// <summary>
        /// Installed as nopCommerce's registered-customer role system name, while the extra role
        /// starts empty.
        /// </summary>
        public string DefaultCustomerRoleSystemName { get; set; }
        public string ExtraCustomerRoleSystemName { get; set; }
        public bool ImportCustomersWithoutEmailAsGuests { get; set; }
        public bool AllowInvalidEmails { get; set; }
        public bool ImportNewsletterSubscriptions { get; set; }

        // ── Orders ────────────────────────────────────────────────────────────
        public bool ImportOrders { get; set; }
        /// <summary>
        /// Nullable, and both date bounds are installed as null.
        /// </summary>
        public System.DateTime? OrdersFromDateUtc { get; set; }
        public System.DateTime? OrdersToDateUtc { get; set; }
        public bool ImportCancelledOrders { get; set; }
        public bool ImportTestOrders { get; set; }
        public bool ImportUnpaidOrders { get; set; }
        public OrderNumberMode OrderNumberMode { get; set; }
        /// <summary>
        /// Installed as "SQ-", with OrderNumberMode set to SquarespaceNumber.
        /// </summary>
        public string OrderNumberPrefix { get; set; }
        public PricesIncludeTaxMode PricesIncludeTaxMode { get; set; }
        public UnknownCurrencyMode UnknownCurrencyMode { get; set; }
        public bool PaymentMethodFromGateway { get; set; }
        public bool ImportTransactions { get; set; }
        public bool CreateShipmentsFromFulfillments { get; set; }
        public bool ImportOrderNotes { get; set; }
        public bool PlaceholderProductsForDeletedProducts { get; set; }
        public bool AdjustStockOnOrderImport { get; set; }

        // ── Discounts ────────────────────────────────────────────────────────
        public bool ImportDiscounts { get; set; }
        public bool ImportExpiredDiscounts { get; set; }
        public bool RecordDiscountUsage { get; set; }

        // ── Pages ─────────────────────────────────────────────────────────────
        public bool ImportPages { get; set; }
        public int TopicTemplateId { get; set; }
        public bool ImportPolicies { get; set; }
        public bool MapPoliciesToNopTopics { get; set; }
        /// <summary>
        /// Installed as "terms" and "privacy", with the shipping slug left empty.
        /// </summary>
        public string TermsPageSlug { get; set; }
        public string PrivacyPageSlug { get; set; }
        public string ShippingPageSlug { get; set; }

        // ── Blog ──────────────────────────────────────────────────────────────
        public bool ImportPosts { get; set; }
        public int BlogLanguageId { get; set; }
        public bool PostCategoriesAsTags { get; set; }
        public bool ImportComments { get; set; }

        // ── Redirects ────────────────────────────────────────────────────────
        public bool ImportRedirects { get; set; }
        public string UrlMappingsText { get; set; }
        public bool RedirectsEnabled { get; set; }
        /// <summary>
        /// Takes SquarespaceMigrationDefaults.RecommendedMigrationStatusCode at install.
        /// </summary>
        public int RedirectStatusCode { get; set; }
        public bool RedirectPreserveQueryString { get; set; }
        public bool MaterializeProductRedirects { get; set; }

        // ── Execution ─────────────────────────────────────────────────────────
        public int FailOnErrorThresholdPercent { get; set; }
        public MigrationLogMode LogMode { get; set; }
        /// <summary>
        /// Execution defaults at install are: error threshold 25 percent, stale after 3 minutes,
        /// staging kept 7 days, password-recovery batches of 200, logs kept 30 days, and LogMode
        /// All.
        /// </summary>
        public int StaleAfterMinutes { get; set; }
        public bool AutoResumeAfterRestart { get; set; }
        public int StagingRetentionDays { get; set; }
        public int PasswordRecoveryBatchSize { get; set; }
        public int LogRetentionDays { get; set; }        
        /// <summary>
        /// The lower-case name is part of the stored key, so changing it loses the saved value.
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Version of the stored settings: install writes 100, and UpdateAsync raises anything
        /// below 100 to 100, saving only this property.
        /// </summary>
        public int Version { get; set; }
    }
}
