/*
 * Holds the values that the plugin's admin configuration page shows and posts back, grouped into
 * general, catalog, customer, order, content and job sections, plus upload status, connection
 * details and flags for hiding page blocks. Most settings come as a value property followed by a
 * same-named _OverrideForStore flag, so a store-scoped page can mark each value as specific to the
 * selected store. Selectable settings pair the chosen value with an Available… list of
 * SelectListItem options for the view's drop-downs. The type holds data only, with no validation
 * or logic. Because it is a record, equality compares every property, and list properties compare
 * by reference.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Admin configuration page model with per-store override flags.
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        #region Active store scope

        /// <summary>
        /// Store id of the scope being edited. The model only carries it; nothing here ties it to
        /// the _OverrideForStore flags or to UploadStoreId.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        #endregion

        #region General

        /// <summary>
        /// Its label key sits under Settings rather than Fields, unlike the other properties, and
        /// it has no paired override flag, so it cannot be marked per store through this model.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Settings.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// This is the first of the value-and-flag pairs: Enabled holds the setting and
        /// Enabled_OverrideForStore records whether it is store-specific. Both are plain bools that
        /// default to false, and nothing in the model links the two.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.Enabled")]
        public bool Enabled { get; set; }
        public bool Enabled_OverrideForStore { get; set; }

        /// <summary>
        /// Defaults to null, not empty, when the model is built without a value, so code reading it
        /// must handle null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.SiteUrl")]
        public string SiteUrl { get; set; }
        public bool SiteUrl_OverrideForStore { get; set; }

        /// <summary>
        /// DataType.Password makes MVC editors render a password input. NoTrim keeps the key
        /// exactly as typed, so a pasted key with a trailing space is bound with that space.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ApiKey")]
        [DataType(DataType.Password)]
        [NoTrim]
        public string ApiKey { get; set; }
        public bool ApiKey_OverrideForStore { get; set; }

        /// <summary>
        /// Holds the Value of the option chosen from AvailableProductsApiVersions. A posted option
        /// value of "2" binds to 2, and an unset field leaves 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ProductsApiVersion")]
        public int ProductsApiVersionId { get; set; }
        public bool ProductsApiVersionId_OverrideForStore { get; set; }
        /// <summary>
        /// Starts as an empty list, so a view can enumerate it even when no options were filled in.
        /// An empty list simply yields a drop-down with no choices.
        /// </summary>
        public IList<SelectListItem> AvailableProductsApiVersions { get; set; } = new List<SelectListItem>();

        /// <summary>
        /// A plain int with no range attribute, so 0 or a negative number binds without complaint;
        /// any limit must be enforced where the value is used.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.RequestsPerMinute")]
        public int RequestsPerMinute { get; set; }
        public bool RequestsPerMinute_OverrideForStore { get; set; }

        /// <summary>
        /// Like the other bools here, an unchecked box binds as false and an unposted field keeps
        /// the default false.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.LimitToTargetStore")]
        public bool LimitToTargetStore { get; set; }
        public bool LimitToTargetStore_OverrideForStore { get; set; }

        #endregion

        #region Catalog

        /// <summary>
        /// The catalog flags from here on are independent bools. The model does not make, for
        /// example, MatchExistingCategoriesBySlug depend on ImportCategories being on.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportCategories")]
        public bool ImportCategories { get; set; }
        public bool ImportCategories_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.MatchExistingCategoriesBySlug")]
        public bool MatchExistingCategoriesBySlug { get; set; }
        public bool MatchExistingCategoriesBySlug_OverrideForStore { get; set; }

        /// <summary>
        /// An int id whose default is 0 when nothing is set. This model has no list of categories
        /// to choose from, so the view or controller supplies the selection.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.CategoriesParentCategoryId")]
        public int CategoriesParentCategoryId { get; set; }
        public bool CategoriesParentCategoryId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportCsvCategories")]
        public bool ImportCsvCategories { get; set; }
        public bool ImportCsvCategories_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportProducts")]
        public bool ImportProducts { get; set; }
        public bool ImportProducts_OverrideForStore { get; set; }

        /// <summary>
        /// Selected option from AvailableProductPublishModes. It follows the same int-value and
        /// Available-list pattern as the API version.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ProductPublishMode")]
        public int ProductPublishModeId { get; set; }
        public bool ProductPublishModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableProductPublishModes { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportHiddenProducts")]
        public bool ImportHiddenProducts { get; set; }
        public bool ImportHiddenProducts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportServiceProducts")]
        public bool ImportServiceProducts { get; set; }
        public bool ImportServiceProducts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportGiftCardProducts")]
        public bool ImportGiftCardProducts { get; set; }
        public bool ImportGiftCardProducts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportDownloadProducts")]
        public bool ImportDownloadProducts { get; set; }
        public bool ImportDownloadProducts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.PublishDownloadProductsWithoutFile")]
        public bool PublishDownloadProductsWithoutFile { get; set; }
        public bool PublishDownloadProductsWithoutFile_OverrideForStore { get; set; }

        /// <summary>
        /// Although the name ends in Id, this holds the selected option of
        /// AvailableMatchExistingProductsBy, not a product id, in keeping with the other …Id and
        /// Available… pairs.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.MatchExistingProductsBy")]
        public int MatchExistingProductsById { get; set; }
        public bool MatchExistingProductsById_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableMatchExistingProductsBy { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportTags")]
        public bool ImportTags { get; set; }
        public bool ImportTags_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.GenerateShortDescription")]
        public bool GenerateShortDescription { get; set; }
        public bool GenerateShortDescription_OverrideForStore { get; set; }

        /// <summary>
        /// Free-text string with no NoTrim attribute, unlike ApiKey, so it goes through the
        /// framework's normal string trimming when bound.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ProductSkuForMultiVariant")]
        public string ProductSkuForMultiVariant { get; set; }
        public bool ProductSkuForMultiVariant_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.DefaultTaxCategoryId")]
        public int DefaultTaxCategoryId { get; set; }
        public bool DefaultTaxCategoryId_OverrideForStore { get; set; }
        /// <summary>
        /// Options for DefaultTaxCategoryId. A chosen option's Value such as "3" binds to
        /// DefaultTaxCategoryId = 3.
        /// </summary>
        public IList<SelectListItem> AvailableTaxCategories { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.DefaultWarehouseId")]
        public int DefaultWarehouseId { get; set; }
        public bool DefaultWarehouseId_OverrideForStore { get; set; }
        /// <summary>
        /// Options for DefaultWarehouseId. Like every Available… list, it is not posted back as a
        /// selection; only the chosen id is.
        /// </summary>
        public IList<SelectListItem> AvailableWarehouses { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.SanitizeHtml")]
        public bool SanitizeHtml { get; set; }
        public bool SanitizeHtml_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.UnwrapSquarespaceBlocks")]
        public bool UnwrapSquarespaceBlocks { get; set; }
        public bool UnwrapSquarespaceBlocks_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ContentImagesMode")]
        public int ContentImagesModeId { get; set; }
        public bool ContentImagesModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableContentImagesModes { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.DownloadImages")]
        public bool DownloadImages { get; set; }
        public bool DownloadImages_OverrideForStore { get; set; }

        /// <summary>
        /// Whole-number count with no bounds attribute, so 0 or negative values reach the model
        /// unchanged.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImageDownloadParallelism")]
        public int ImageDownloadParallelism { get; set; }
        public bool ImageDownloadParallelism_OverrideForStore { get; set; }

        /// <summary>
        /// Size limit in whole megabytes because the type is int. A posted "1.5" fails int binding,
        /// which adds a model-state error and leaves the property at 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.SkipImagesLargerThanMb")]
        public int SkipImagesLargerThanMb { get; set; }
        public bool SkipImagesLargerThanMb_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportVariantImagesAsCombinationPictures")]
        public bool ImportVariantImagesAsCombinationPictures { get; set; }
        public bool ImportVariantImagesAsCombinationPictures_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.RemoveMissingPictures")]
        public bool RemoveMissingPictures { get; set; }
        public bool RemoveMissingPictures_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportInventory")]
        public bool ImportInventory { get; set; }
        public bool ImportInventory_OverrideForStore { get; set; }

        /// <summary>
        /// OverwriteExisting, UpdateOnlyChanged and OverwriteAdminEditableFields are three separate
        /// bools. The model allows any combination of them, including ones that seem to contradict
        /// each other.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.OverwriteExisting")]
        public bool OverwriteExisting { get; set; }
        public bool OverwriteExisting_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.UpdateOnlyChanged")]
        public bool UpdateOnlyChanged { get; set; }
        public bool UpdateOnlyChanged_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.OverwriteAdminEditableFields")]
        public bool OverwriteAdminEditableFields { get; set; }
        public bool OverwriteAdminEditableFields_OverrideForStore { get; set; }

        #endregion

        #region Customers

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportCustomers")]
        public bool ImportCustomers { get; set; }
        public bool ImportCustomers_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportNonCustomerProfiles")]
        public bool ImportNonCustomerProfiles { get; set; }
        public bool ImportNonCustomerProfiles_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.SubscribeNonCustomerProfiles")]
        public bool SubscribeNonCustomerProfiles { get; set; }
        public bool SubscribeNonCustomerProfiles_OverrideForStore { get; set; }

        /// <summary>
        /// Selected option from AvailablePasswordModes. FixedPassword below is a separate field
        /// that the model keeps regardless of which mode is chosen.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.PasswordMode")]
        public int PasswordModeId { get; set; }
        public bool PasswordModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePasswordModes { get; set; } = new List<SelectListItem>();

        /// <summary>
        /// Same attribute pair as ApiKey: a password-type editor, with the value kept untrimmed so
        /// leading or trailing spaces stay part of the password.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.FixedPassword")]
        [DataType(DataType.Password)]
        [NoTrim]
        public string FixedPassword { get; set; }
        public bool FixedPassword_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.SendPasswordRecoveryOnlyToCustomersWithOrders")]
        public bool SendPasswordRecoveryOnlyToCustomersWithOrders { get; set; }
        public bool SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike the int …Id selections, this binds the option's string Value directly, so a
        /// selected role system name arrives as text and is null when nothing is chosen.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.DefaultCustomerRoleSystemName")]
        public string DefaultCustomerRoleSystemName { get; set; }
        public bool DefaultCustomerRoleSystemName_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableCustomerRoles { get; set; } = new List<SelectListItem>();

        /// <summary>
        /// Has no Available… list of its own in this model. It is a plain string that the view
        /// fills from whatever options it renders.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ExtraCustomerRoleSystemName")]
        public string ExtraCustomerRoleSystemName { get; set; }
        public bool ExtraCustomerRoleSystemName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportCustomersWithoutEmailAsGuests")]
        public bool ImportCustomersWithoutEmailAsGuests { get; set; }
        public bool ImportCustomersWithoutEmailAsGuests_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.AllowInvalidEmails")]
        public bool AllowInvalidEmails { get; set; }
        public bool AllowInvalidEmails_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportNewsletterSubscriptions")]
        public bool ImportNewsletterSubscriptions { get; set; }
        public bool ImportNewsletterSubscriptions_OverrideForStore { get; set; }

        #endregion

        #region Orders

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportOrders")]
        public bool ImportOrders { get; set; }
        public bool ImportOrders_OverrideForStore { get; set; }

        /// <summary>
        /// UIHint selects the DateTimeNullable editor template. Being nullable, a blank field binds
        /// to null rather than DateTime.MinValue.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.OrdersFromDateUtc")]
        [UIHint("DateTimeNullable")]
        public DateTime? OrdersFromDate { get; set; }
        public bool OrdersFromDate_OverrideForStore { get; set; }

        /// <summary>
        /// Upper bound of the order date range. The model does not check that it falls on or after
        /// OrdersFromDate, so an inverted range binds unchanged.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.OrdersToDateUtc")]
        [UIHint("DateTimeNullable")]
        public DateTime? OrdersToDate { get; set; }
        public bool OrdersToDate_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportCancelledOrders")]
        public bool ImportCancelledOrders { get; set; }
        public bool ImportCancelledOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportTestOrders")]
        public bool ImportTestOrders { get; set; }
        public bool ImportTestOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportUnpaidOrders")]
        public bool ImportUnpaidOrders { get; set; }
        public bool ImportUnpaidOrders_OverrideForStore { get; set; }

        /// <summary>
        /// Selected option from AvailableOrderNumberModes. OrderNumberPrefix below is stored
        /// alongside it whatever mode is picked.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.OrderNumberMode")]
        public int OrderNumberModeId { get; set; }
        public bool OrderNumberModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableOrderNumberModes { get; set; } = new List<SelectListItem>();

        /// <summary>
        /// Has no NoTrim attribute, so surrounding spaces in a typed prefix are subject to the
        /// framework's usual trimming on binding.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.OrderNumberPrefix")]
        public string OrderNumberPrefix { get; set; }
        public bool OrderNumberPrefix_OverrideForStore { get; set; }

        /// <summary>
        /// PricesIncludeTaxModeId and UnknownCurrencyModeId each pair with their own Available…
        /// list using the same int-selection pattern.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.PricesIncludeTaxMode")]
        public int PricesIncludeTaxModeId { get; set; }
        public bool PricesIncludeTaxModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePricesIncludeTaxModes { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.UnknownCurrencyMode")]
        public int UnknownCurrencyModeId { get; set; }
        public bool UnknownCurrencyModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableUnknownCurrencyModes { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.PaymentMethodFromGateway")]
        public bool PaymentMethodFromGateway { get; set; }
        public bool PaymentMethodFromGateway_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportTransactions")]
        public bool ImportTransactions { get; set; }
        public bool ImportTransactions_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.CreateShipmentsFromFulfillments")]
        public bool CreateShipmentsFromFulfillments { get; set; }
        public bool CreateShipmentsFromFulfillments_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportOrderNotes")]
        public bool ImportOrderNotes { get; set; }
        public bool ImportOrderNotes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.PlaceholderProductsForDeletedProducts")]
        public bool PlaceholderProductsForDeletedProducts { get; set; }
        public bool PlaceholderProductsForDeletedProducts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.AdjustStockOnOrderImport")]
        public bool AdjustStockOnOrderImport { get; set; }
        public bool AdjustStockOnOrderImport_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportDiscounts")]
        public bool ImportDiscounts { get; set; }
        public bool ImportDiscounts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportExpiredDiscounts")]
        public bool ImportExpiredDiscounts { get; set; }
        public bool ImportExpiredDiscounts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.RecordDiscountUsage")]
        public bool RecordDiscountUsage { get; set; }
        public bool RecordDiscountUsage_OverrideForStore { get; set; }

        #endregion

        #region Content

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportPages")]
        public bool ImportPages { get; set; }
        public bool ImportPages_OverrideForStore { get; set; }

        /// <summary>
        /// Selected option from AvailableTopicTemplates. It defaults to 0 when unset.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.TopicTemplateId")]
        public int TopicTemplateId { get; set; }
        public bool TopicTemplateId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableTopicTemplates { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportPolicies")]
        public bool ImportPolicies { get; set; }
        public bool ImportPolicies_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.MapPoliciesToNopTopics")]
        public bool MapPoliciesToNopTopics { get; set; }
        public bool MapPoliciesToNopTopics_OverrideForStore { get; set; }

        /// <summary>
        /// The three slug strings are free text with no format validation here, and each defaults
        /// to null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.TermsPageSlug")]
        public string TermsPageSlug { get; set; }
        public bool TermsPageSlug_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.PrivacyPageSlug")]
        public string PrivacyPageSlug { get; set; }
        public bool PrivacyPageSlug_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ShippingPageSlug")]
        public string ShippingPageSlug { get; set; }
        public bool ShippingPageSlug_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportPosts")]
        public bool ImportPosts { get; set; }
        public bool ImportPosts_OverrideForStore { get; set; }

        /// <summary>
        /// Selected option from AvailableLanguages. That list sits next to this property and is the
        /// only language list in the model.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.BlogLanguageId")]
        public int BlogLanguageId { get; set; }
        public bool BlogLanguageId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLanguages { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.PostCategoriesAsTags")]
        public bool PostCategoriesAsTags { get; set; }
        public bool PostCategoriesAsTags_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportComments")]
        public bool ImportComments { get; set; }
        public bool ImportComments_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.ImportRedirects")]
        public bool ImportRedirects { get; set; }
        public bool ImportRedirects_OverrideForStore { get; set; }

        /// <summary>
        /// A single string. This model does not show whether it relates to the UrlMappingRules and
        /// UrlMappingIgnored counts further down.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.UrlMappingsText")]
        public string UrlMappingsText { get; set; }
        public bool UrlMappingsText_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.RedirectsEnabled")]
        public bool RedirectsEnabled { get; set; }
        public bool RedirectsEnabled_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike the …Id selections, this is named for the status code itself. It holds the chosen
        /// option of AvailableRedirectStatusCodes, with no range attribute.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.RedirectStatusCode")]
        public int RedirectStatusCode { get; set; }
        public bool RedirectStatusCode_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableRedirectStatusCodes { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.RedirectPreserveQueryString")]
        public bool RedirectPreserveQueryString { get; set; }
        public bool RedirectPreserveQueryString_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.MaterializeProductRedirects")]
        public bool MaterializeProductRedirects { get; set; }
        public bool MaterializeProductRedirects_OverrideForStore { get; set; }

        #endregion

        #region Job

        /// <summary>
        /// Whole-number percentage, so 5 means five percent. With no bounds attribute, values such
        /// as -1 or 150 also bind.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.FailOnErrorThresholdPercent")]
        public int FailOnErrorThresholdPercent { get; set; }
        public bool FailOnErrorThresholdPercent_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.LogMode")]
        public int LogModeId { get; set; }
        public bool LogModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLogModes { get; set; } = new List<SelectListItem>();

        /// <summary>
        /// StaleAfterMinutes, AutoResumeAfterRestart, StagingRetentionDays,
        /// PasswordRecoveryBatchSize and LogRetentionDays have no _OverrideForStore flags, so this
        /// model offers no per-store switch for them.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.StaleAfterMinutes")]
        public int StaleAfterMinutes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.AutoResumeAfterRestart")]
        public bool AutoResumeAfterRestart { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.StagingRetentionDays")]
        public int StagingRetentionDays { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.PasswordRecoveryBatchSize")]
        public int PasswordRecoveryBatchSize { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Fields.LogRetentionDays")]
        public int LogRetentionDays { get; set; }

        #endregion

        #region Upload info

        /// <summary>
        /// A separate store id for the upload section. The model sets no rule linking it to
        /// ActiveStoreScopeConfiguration.
        /// </summary>
        public int UploadStoreId { get; set; }

        /// <summary>
        /// Both upload infos start as new, empty instances, so a view can read their members
        /// without first checking for null.
        /// </summary>
        public UploadInfoModel SiteExportUpload { get; set; } = new();
        public UploadInfoModel ProductsCsvUpload { get; set; } = new();

        /// <summary>
        /// Counters and the list of ignored entries are independent properties. The model does not
        /// enforce that UrlMappingIgnoredCount equals UrlMappingIgnored.Count.
        /// </summary>
        public int UrlMappingRules { get; set; }
        public int UrlMappingIgnoredCount { get; set; }
        public IList<string> UrlMappingIgnored { get; set; } = new List<string>();

        #endregion

        /// <summary>
        /// Defaults to false until whoever builds the model sets it.
        /// </summary>
        public bool IsConfigured { get; set; }
        /// <summary>
        /// Unlike the upload infos, this has no initializer, so it stays null unless assigned, and
        /// views must check for null before reading it.
        /// </summary>
        public ConnectionInfoModel Connection { get; set; }

        /// <summary>
        /// Seven independent hide flags, one for each page block. All default to false, so every
        /// block shows unless a flag is set.
        /// </summary>
        public bool HideConnectionBlock { get; set; }
        public bool HideCatalogBlock { get; set; }
        public bool HideCustomersBlock { get; set; }
        public bool HideOrdersBlock { get; set; }
        public bool HideContentBlock { get; set; }
        public bool HideJobBlock { get; set; }
        public bool HideDebugBlock { get; set; }
    }
}
