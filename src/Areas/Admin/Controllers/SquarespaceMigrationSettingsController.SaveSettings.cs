/*
 * Writes the admin form into the stored migration settings for the active store scope.
 * SaveSettingsAsync loads the settings already in effect for that scope and copies every posted
 * field onto that object, trimming strings, turning null strings into empty ones and converting
 * local dates to UTC. It then writes each property through the settings service. Most properties
 * are saved per store according to their own override checkbox, the site URL and API key share one
 * combined override flag, and five housekeeping values are always written globally. All writes
 * skip the per-call cache reset; one ClearSettingsCacheAsync call follows them, after which the
 * settings are reloaded so a warning can be raised when the plugin is enabled without credentials.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Infrastructure;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Controllers;

public partial class SquarespaceMigrationSettingsController : BaseAdminController
{
    /// <summary>
    /// Configure and CheckConnection call this only after ModelState validation has passed. Every
    /// posted value is first copied onto one loaded settings object and only then written, so all
    /// the save calls below read from that same object. A save call moved above its assignment
    /// would store the old value.
    /// </summary>
    protected virtual async Task SaveSettingsAsync(ConfigurationModel model)
    {
        // Zero means the all-stores scope, and a positive value is one store's id. This value
        // decides whether the override checkboxes below have any effect.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        // The settings are loaded for the same scope, so the site URL and API key read here are
        // the values currently in effect there. They can then be written back unchanged when only
        // one of the two is overridden.
        var current = await _migrationSettingsService.LoadAsync(storeScope);
        // This is true only in a store scope with at least one of the two credential override
        // boxes ticked. For example, scope 3 with only the SiteUrl box ticked gives true. Scope 3
        // with neither box ticked, or scope 0 with both ticked, gives false.
        var overrideForStore = storeScope > 0
            && (model.SiteUrl_OverrideForStore || model.ApiKey_OverrideForStore);

        // These are captured before the two assignments below replace them on current.
        var existingSiteUrl = current.SiteUrl;
        var existingApiKey = current.ApiKey;

        // Takes the normalized posted URL unless the pair is overridden for the store and this box
        // is not ticked. For example, in scope 3 with the ApiKey box ticked and the SiteUrl box
        // not, the URL keeps its loaded value, which the combined flag then writes as store 3's
        // own override.
        current.SiteUrl = !overrideForStore || model.SiteUrl_OverrideForStore
            ? MigrationSettingsService.NormalizeSiteUrl(model.SiteUrl)
            : existingSiteUrl;
        // The same rule as for the URL: the posted key is trimmed, with null becoming empty. The
        // exception is a store scope where only the URL box was ticked; then the loaded key is
        // kept.
        current.ApiKey = !overrideForStore || model.ApiKey_OverrideForStore
            ? model.ApiKey?.Trim() ?? string.Empty
            : existingApiKey;

        // From here each field is copied from the model whatever the scope. The save calls further
        // down decide, field by field, whether it becomes a store override, a global value, or is
        // discarded.
        current.Enabled = model.Enabled;
        // Model fields ending in Id hold the enum's numeric value and are cast straight to the
        // enum type.
        current.ProductsApiVersion = (ProductsApiVersion)model.ProductsApiVersionId;
        current.RequestsPerMinute = model.RequestsPerMinute;
        current.LimitToTargetStore = model.LimitToTargetStore;
        
        current.ImportCategories = model.ImportCategories;
        current.MatchExistingCategoriesBySlug = model.MatchExistingCategoriesBySlug;
        current.CategoriesParentCategoryId = model.CategoriesParentCategoryId;
        current.ImportCsvCategories = model.ImportCsvCategories;
        
        current.ImportProducts = model.ImportProducts;
        current.ProductPublishMode = (ProductPublishMode)model.ProductPublishModeId;
        current.ImportHiddenProducts = model.ImportHiddenProducts;
        current.ImportServiceProducts = model.ImportServiceProducts;
        current.ImportGiftCardProducts = model.ImportGiftCardProducts;
        current.ImportDownloadProducts = model.ImportDownloadProducts;
        current.PublishDownloadProductsWithoutFile = model.PublishDownloadProductsWithoutFile;
        current.MatchExistingProductsBy = (MatchExistingProductsBy)model.MatchExistingProductsById;
        current.ImportTags = model.ImportTags;
        current.GenerateShortDescription = model.GenerateShortDescription;
        // Text fields are trimmed and null becomes empty, so the stored strings are never null.
        current.ProductSkuForMultiVariant = model.ProductSkuForMultiVariant?.Trim() ?? string.Empty;
        current.DefaultTaxCategoryId = model.DefaultTaxCategoryId;
        current.DefaultWarehouseId = model.DefaultWarehouseId;
        current.SanitizeHtml = model.SanitizeHtml;
        current.UnwrapSquarespaceBlocks = model.UnwrapSquarespaceBlocks;
        current.ContentImagesMode = (ContentImagesMode)model.ContentImagesModeId;
        current.DownloadImages = model.DownloadImages;
        // Numeric limits such as parallelism and image size are copied as posted; this method
        // applies no clamping.
        current.ImageDownloadParallelism = model.ImageDownloadParallelism;
        current.SkipImagesLargerThanMb = model.SkipImagesLargerThanMb;
        current.ImportVariantImagesAsCombinationPictures = model.ImportVariantImagesAsCombinationPictures;
        current.RemoveMissingPictures = model.RemoveMissingPictures;
        current.ImportInventory = model.ImportInventory;
        current.OverwriteExisting = model.OverwriteExisting;
        current.UpdateOnlyChanged = model.UpdateOnlyChanged;
        current.OverwriteAdminEditableFields = model.OverwriteAdminEditableFields;

        current.ImportCustomers = model.ImportCustomers;
        current.ImportNonCustomerProfiles = model.ImportNonCustomerProfiles;
        current.SubscribeNonCustomerProfiles = model.SubscribeNonCustomerProfiles;
        current.PasswordMode = (PasswordMode)model.PasswordModeId;
        // Unlike the neighbouring strings, the password is not trimmed: surrounding spaces are
        // kept, and only null becomes empty.
        current.FixedPassword = model.FixedPassword ?? string.Empty;
        current.SendPasswordRecoveryOnlyToCustomersWithOrders = model.SendPasswordRecoveryOnlyToCustomersWithOrders;
        current.DefaultCustomerRoleSystemName = model.DefaultCustomerRoleSystemName?.Trim() ?? string.Empty;
        current.ExtraCustomerRoleSystemName = model.ExtraCustomerRoleSystemName?.Trim() ?? string.Empty;
        current.ImportCustomersWithoutEmailAsGuests = model.ImportCustomersWithoutEmailAsGuests;
        current.AllowInvalidEmails = model.AllowInvalidEmails;
        current.ImportNewsletterSubscriptions = model.ImportNewsletterSubscriptions;

        current.ImportOrders = model.ImportOrders;
        // The date is read in the current user's time zone and stored as UTC, and a null date
        // stays null. For example, midnight entered in a UTC+2 zone is stored as 22:00 UTC on the
        // previous day.
        current.OrdersFromDateUtc = model.OrdersFromDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersFromDate.Value,
                await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : null;
        // The upper bound gets the same conversion. The time zone is fetched again rather than
        // shared with the line above.
        current.OrdersToDateUtc = model.OrdersToDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersToDate.Value,
                await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : null;
        current.ImportCancelledOrders = model.ImportCancelledOrders;
        current.ImportTestOrders = model.ImportTestOrders;
        current.ImportUnpaidOrders = model.ImportUnpaidOrders;
        current.OrderNumberMode = (OrderNumberMode)model.OrderNumberModeId;
        current.OrderNumberPrefix = model.OrderNumberPrefix?.Trim() ?? string.Empty;
        current.PricesIncludeTaxMode = (PricesIncludeTaxMode)model.PricesIncludeTaxModeId;
        current.UnknownCurrencyMode = (UnknownCurrencyMode)model.UnknownCurrencyModeId;
        current.PaymentMethodFromGateway = model.PaymentMethodFromGateway;
        current.ImportTransactions = model.ImportTransactions;
        current.CreateShipmentsFromFulfillments = model.CreateShipmentsFromFulfillments;
        current.ImportOrderNotes = model.ImportOrderNotes;
        current.PlaceholderProductsForDeletedProducts = model.PlaceholderProductsForDeletedProducts;
        current.AdjustStockOnOrderImport = model.AdjustStockOnOrderImport;

        current.ImportDiscounts = model.ImportDiscounts;
        current.ImportExpiredDiscounts = model.ImportExpiredDiscounts;
        current.RecordDiscountUsage = model.RecordDiscountUsage;

        current.ImportPages = model.ImportPages;
        current.TopicTemplateId = model.TopicTemplateId;
        current.ImportPolicies = model.ImportPolicies;
        current.MapPoliciesToNopTopics = model.MapPoliciesToNopTopics;
        current.TermsPageSlug = model.TermsPageSlug?.Trim() ?? string.Empty;
        current.PrivacyPageSlug = model.PrivacyPageSlug?.Trim() ?? string.Empty;
        current.ShippingPageSlug = model.ShippingPageSlug?.Trim() ?? string.Empty;

        current.ImportPosts = model.ImportPosts;
        current.BlogLanguageId = model.BlogLanguageId;
        current.PostCategoriesAsTags = model.PostCategoriesAsTags;
        current.ImportComments = model.ImportComments;

        current.ImportRedirects = model.ImportRedirects;
        // The mapping text is kept exactly as typed, including surrounding whitespace and line
        // breaks; only null becomes empty.
        current.UrlMappingsText = model.UrlMappingsText ?? string.Empty;
        current.RedirectsEnabled = model.RedirectsEnabled;
        current.RedirectStatusCode = model.RedirectStatusCode;
        current.RedirectPreserveQueryString = model.RedirectPreserveQueryString;
        current.MaterializeProductRedirects = model.MaterializeProductRedirects;

        current.FailOnErrorThresholdPercent = model.FailOnErrorThresholdPercent;
        current.LogMode = (MigrationLogMode)model.LogModeId;
        // These five are assigned like the others but are saved further down as global values
        // only, with no store override.
        current.StaleAfterMinutes = model.StaleAfterMinutes;
        current.AutoResumeAfterRestart = model.AutoResumeAfterRestart;
        current.StagingRetentionDays = model.StagingRetentionDays;
        current.PasswordRecoveryBatchSize = model.PasswordRecoveryBatchSize;
        current.LogRetentionDays = model.LogRetentionDays;

        // In the settings service, a store scope of 0 always writes the global value. In a store
        // scope, a true flag writes a store-specific value, and a false flag deletes any
        // store-specific value so the global one applies again. For example, scope 3 with
        // overrideForStore false deletes store 3's SiteUrl, so the value assigned above is not
        // stored. The final false skips the cache reset on each call.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.SiteUrl, overrideForStore,
            storeScope, false);
        // The API key uses the same combined flag as the URL, so the two are written as store
        // overrides together or removed from the store together.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ApiKey, overrideForStore,
            storeScope, false);
        // Every setting from here on is governed by its own checkbox. In a store scope, posted
        // values for unticked settings are discarded by the delete described above.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.Enabled,
            model.Enabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ProductsApiVersion,
            model.ProductsApiVersionId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.RequestsPerMinute,
            model.RequestsPerMinute_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.LimitToTargetStore,
            model.LimitToTargetStore_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportCategories,
            model.ImportCategories_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.MatchExistingCategoriesBySlug,
            model.MatchExistingCategoriesBySlug_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.CategoriesParentCategoryId,
            model.CategoriesParentCategoryId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportCsvCategories,
            model.ImportCsvCategories_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportProducts,
            model.ImportProducts_OverrideForStore, storeScope, false);
        // Enum-backed settings use the checkbox named after the model's Id field, here
        // ProductPublishModeId_OverrideForStore.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ProductPublishMode,
            model.ProductPublishModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportHiddenProducts,
            model.ImportHiddenProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportServiceProducts,
            model.ImportServiceProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportGiftCardProducts,
            model.ImportGiftCardProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportDownloadProducts,
            model.ImportDownloadProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.PublishDownloadProductsWithoutFile,
            model.PublishDownloadProductsWithoutFile_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.MatchExistingProductsBy,
            model.MatchExistingProductsById_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportTags,
            model.ImportTags_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.GenerateShortDescription,
            model.GenerateShortDescription_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ProductSkuForMultiVariant,
            model.ProductSkuForMultiVariant_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.DefaultTaxCategoryId,
            model.DefaultTaxCategoryId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.DefaultWarehouseId,
            model.DefaultWarehouseId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.SanitizeHtml,
            model.SanitizeHtml_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.UnwrapSquarespaceBlocks,
            model.UnwrapSquarespaceBlocks_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ContentImagesMode,
            model.ContentImagesModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.DownloadImages,
            model.DownloadImages_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImageDownloadParallelism,
            model.ImageDownloadParallelism_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.SkipImagesLargerThanMb,
            model.SkipImagesLargerThanMb_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportVariantImagesAsCombinationPictures,
            model.ImportVariantImagesAsCombinationPictures_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.RemoveMissingPictures,
            model.RemoveMissingPictures_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportInventory,
            model.ImportInventory_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.OverwriteExisting,
            model.OverwriteExisting_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.UpdateOnlyChanged,
            model.UpdateOnlyChanged_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.OverwriteAdminEditableFields,
            model.OverwriteAdminEditableFields_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportCustomers,
            model.ImportCustomers_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportNonCustomerProfiles,
            model.ImportNonCustomerProfiles_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.SubscribeNonCustomerProfiles,
            model.SubscribeNonCustomerProfiles_OverrideForStore, storeScope, false);
        // PasswordMode and FixedPassword have separate checkboxes, so in a store scope one can be
        // overridden while the other keeps the global value.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.PasswordMode,
            model.PasswordModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.FixedPassword,
            model.FixedPassword_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.SendPasswordRecoveryOnlyToCustomersWithOrders,
            model.SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.DefaultCustomerRoleSystemName,
            model.DefaultCustomerRoleSystemName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ExtraCustomerRoleSystemName,
            model.ExtraCustomerRoleSystemName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportCustomersWithoutEmailAsGuests,
            model.ImportCustomersWithoutEmailAsGuests_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.AllowInvalidEmails,
            model.AllowInvalidEmails_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportNewsletterSubscriptions,
            model.ImportNewsletterSubscriptions_OverrideForStore, storeScope, false);

        // Each order setting, including both date bounds, is saved under its own checkbox. A store
        // can therefore override the import window while inheriting the other order options.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportOrders,
            model.ImportOrders_OverrideForStore, storeScope, false);
        // The date settings are stored under their Utc names but are keyed to the OrdersFromDate
        // and OrdersToDate checkboxes.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.OrdersFromDateUtc,
            model.OrdersFromDate_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.OrdersToDateUtc,
            model.OrdersToDate_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportCancelledOrders,
            model.ImportCancelledOrders_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportTestOrders,
            model.ImportTestOrders_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportUnpaidOrders,
            model.ImportUnpaidOrders_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.OrderNumberMode,
            model.OrderNumberModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.OrderNumberPrefix,
            model.OrderNumberPrefix_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.PricesIncludeTaxMode,
            model.PricesIncludeTaxModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.UnknownCurrencyMode,
            model.UnknownCurrencyModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.PaymentMethodFromGateway,
            model.PaymentMethodFromGateway_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportTransactions,
            model.ImportTransactions_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.CreateShipmentsFromFulfillments,
            model.CreateShipmentsFromFulfillments_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportOrderNotes,
            model.ImportOrderNotes_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.PlaceholderProductsForDeletedProducts,
            model.PlaceholderProductsForDeletedProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.AdjustStockOnOrderImport,
            model.AdjustStockOnOrderImport_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportDiscounts,
            model.ImportDiscounts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportExpiredDiscounts,
            model.ImportExpiredDiscounts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.RecordDiscountUsage,
            model.RecordDiscountUsage_OverrideForStore, storeScope, false);

        // Topic and policy settings follow the same rule. The three slug fields were trimmed above
        // and are saved under their own checkboxes.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportPages,
            model.ImportPages_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.TopicTemplateId,
            model.TopicTemplateId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportPolicies,
            model.ImportPolicies_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.MapPoliciesToNopTopics,
            model.MapPoliciesToNopTopics_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.TermsPageSlug,
            model.TermsPageSlug_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.PrivacyPageSlug,
            model.PrivacyPageSlug_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ShippingPageSlug,
            model.ShippingPageSlug_OverrideForStore, storeScope, false);

        // BlogLanguageId is saved per store like the rest, so different stores can hold different
        // values for it when overridden.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportPosts,
            model.ImportPosts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.BlogLanguageId,
            model.BlogLanguageId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.PostCategoriesAsTags,
            model.PostCategoriesAsTags_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportComments,
            model.ImportComments_OverrideForStore, storeScope, false);

        // Redirect settings, including the status code and the mapping text, are saved per store
        // under the same checkbox rule.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.ImportRedirects,
            model.ImportRedirects_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.UrlMappingsText,
            model.UrlMappingsText_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.RedirectsEnabled,
            model.RedirectsEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.RedirectStatusCode,
            model.RedirectStatusCode_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.RedirectPreserveQueryString,
            model.RedirectPreserveQueryString_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.MaterializeProductRedirects,
            model.MaterializeProductRedirects_OverrideForStore, storeScope, false);

        // This is the last of the overridable settings; everything after it is written without a
        // store override path.
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.FailOnErrorThresholdPercent,
            model.FailOnErrorThresholdPercent_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(current, x => x.LogMode,
            model.LogModeId_OverrideForStore, storeScope, false);
        // These are always written to store 0, whatever scope is active. For example, saving in
        // scope 3 with a new StaleAfterMinutes changes the global value, and no store-specific
        // value is written or removed.
        await _settingService.SaveSettingAsync(current, x => x.StaleAfterMinutes, 0, false);
        await _settingService.SaveSettingAsync(current, x => x.AutoResumeAfterRestart, 0, false);
        await _settingService.SaveSettingAsync(current, x => x.StagingRetentionDays, 0, false);
        await _settingService.SaveSettingAsync(current, x => x.PasswordRecoveryBatchSize, 0, false);
        await _settingService.SaveSettingAsync(current, x => x.LogRetentionDays, 0, false);
        // One cache reset after all writes stands in for the ones each call skipped. It comes
        // before the reload below so the reload reads what was just written.
        await ClearSettingsCacheAsync();

        // The settings are reloaded for the same scope after the cache reset. The check below
        // therefore judges what is now stored for this scope rather than the in-memory object.
        var configured = await _migrationSettingsService.LoadAsync(storeScope);
        // The property pattern also rejects null. The warning appears only when the plugin is
        // enabled and HasCredentials returns false. The true argument is the notification
        // service's encode flag.
        if (configured is { Enabled: true } && !MigrationSettingsService.HasCredentials(configured))
            _notificationService.WarningNotification(
                await _migrationSettingsService.GetNotConfiguredMessageAsync(configured), true);
    }
}
