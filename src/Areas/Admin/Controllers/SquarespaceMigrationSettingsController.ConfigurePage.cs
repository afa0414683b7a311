/*
 * Builds the admin settings page for the Squarespace migration from saved settings. Configure
 * first refreshes locale resources. It then loads the settings for the active store scope and,
 * when one store is chosen, also the all-stores settings, which alone feed the job-maintenance
 * fields. It copies those values into a ConfigurationModel, turning enums into integer ids and
 * stored UTC order dates into the current user's time. For a specific store it also asks the
 * setting service which values carry a store-level override. Lists, upload data and the current
 * admin's panel-hide flags are added last, and the model goes to the Razor view named by its full
 * path.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Controllers
{
    public partial class SquarespaceMigrationSettingsController : BaseAdminController
    {
        /// <summary>
        /// Takes no arguments and reads everything from injected services and the current context,
        /// so the page shows the stored state as it is when the request runs.
        /// </summary>
        public async Task<IActionResult> Configure()
        {
            // Awaited before any settings are read, so the locale update has finished before the
            // model and view are built; what it changes is decided inside InstallLocaleResources.
            await InstallLocaleResources.UpdateAsync();

            // In nopCommerce the active store scope is 0 when settings are edited for all stores
            // and a store id otherwise; the second settings load and the override-flag branch
            // below both depend on this value.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // The settings for the chosen scope supply almost all model values, and this same
            // object is passed to every SettingExistsAsync call in the override branch.
            var settings = await _migrationSettingsService.LoadAsync(storeScope);
            // For storeScope 0 there is no second load, and defaultSettings is the same object as
            // settings. For storeScope 2 the all-stores settings are loaded separately, so
            // StaleAfterMinutes through showDebugInfo show the store-0 values even while store 2
            // is selected. Those fields get no override flag below.
            var defaultSettings = storeScope > 0
                ? await _migrationSettingsService.LoadAsync(0)
                : settings;
            // Read once here and used only at the end to look up this admin's saved panel-hide
            // attributes.
            var customer = await _workContext.GetCurrentCustomerAsync();

            // Enum settings are cast to int for the properties ending in Id, because the model
            // holds integer ids while the settings hold enum values. Connection takes the
            // _checkedConnection field as it is. IsConfigured is judged from the scoped settings
            // through MigrationSettingsService.HasCredentials, not from defaultSettings. A new
            // store-specific setting needs a line here and a matching override check in the scope
            // branch.
            var model = new ConfigurationModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                SiteUrl = settings.SiteUrl,
                ApiKey = settings.ApiKey,
                Enabled = settings.Enabled,
                ProductsApiVersionId = (int)settings.ProductsApiVersion,
                RequestsPerMinute = settings.RequestsPerMinute,
                LimitToTargetStore = settings.LimitToTargetStore,
                ImportCategories = settings.ImportCategories,
                MatchExistingCategoriesBySlug = settings.MatchExistingCategoriesBySlug,
                CategoriesParentCategoryId = settings.CategoriesParentCategoryId,
                ImportCsvCategories = settings.ImportCsvCategories,
                ImportProducts = settings.ImportProducts,
                ProductPublishModeId = (int)settings.ProductPublishMode,
                ImportHiddenProducts = settings.ImportHiddenProducts,
                ImportServiceProducts = settings.ImportServiceProducts,
                ImportGiftCardProducts = settings.ImportGiftCardProducts,
                ImportDownloadProducts = settings.ImportDownloadProducts,
                PublishDownloadProductsWithoutFile = settings.PublishDownloadProductsWithoutFile,
                MatchExistingProductsById = (int)settings.MatchExistingProductsBy,
                ImportTags = settings.ImportTags,
                GenerateShortDescription = settings.GenerateShortDescription,
                ProductSkuForMultiVariant = settings.ProductSkuForMultiVariant,
                DefaultTaxCategoryId = settings.DefaultTaxCategoryId,
                DefaultWarehouseId = settings.DefaultWarehouseId,
                SanitizeHtml = settings.SanitizeHtml,
                UnwrapSquarespaceBlocks = settings.UnwrapSquarespaceBlocks,
                ContentImagesModeId = (int)settings.ContentImagesMode,
                DownloadImages = settings.DownloadImages,
                ImageDownloadParallelism = settings.ImageDownloadParallelism,
                SkipImagesLargerThanMb = settings.SkipImagesLargerThanMb,
                ImportVariantImagesAsCombinationPictures = settings.ImportVariantImagesAsCombinationPictures,
                RemoveMissingPictures = settings.RemoveMissingPictures,
                ImportInventory = settings.ImportInventory,
                OverwriteExisting = settings.OverwriteExisting,
                UpdateOnlyChanged = settings.UpdateOnlyChanged,
                OverwriteAdminEditableFields = settings.OverwriteAdminEditableFields,
                ImportCustomers = settings.ImportCustomers,
                ImportNonCustomerProfiles = settings.ImportNonCustomerProfiles,
                SubscribeNonCustomerProfiles = settings.SubscribeNonCustomerProfiles,
                PasswordModeId = (int)settings.PasswordMode,
                FixedPassword = settings.FixedPassword,
                SendPasswordRecoveryOnlyToCustomersWithOrders = settings.SendPasswordRecoveryOnlyToCustomersWithOrders,
                DefaultCustomerRoleSystemName = settings.DefaultCustomerRoleSystemName,
                ExtraCustomerRoleSystemName = settings.ExtraCustomerRoleSystemName,
                ImportCustomersWithoutEmailAsGuests = settings.ImportCustomersWithoutEmailAsGuests,
                AllowInvalidEmails = settings.AllowInvalidEmails,
                ImportNewsletterSubscriptions = settings.ImportNewsletterSubscriptions,
                ImportOrders = settings.ImportOrders,
                ImportCancelledOrders = settings.ImportCancelledOrders,
                ImportTestOrders = settings.ImportTestOrders,
                ImportUnpaidOrders = settings.ImportUnpaidOrders,
                OrderNumberModeId = (int)settings.OrderNumberMode,
                OrderNumberPrefix = settings.OrderNumberPrefix,
                PricesIncludeTaxModeId = (int)settings.PricesIncludeTaxMode,
                UnknownCurrencyModeId = (int)settings.UnknownCurrencyMode,
                PaymentMethodFromGateway = settings.PaymentMethodFromGateway,
                ImportTransactions = settings.ImportTransactions,
                CreateShipmentsFromFulfillments = settings.CreateShipmentsFromFulfillments,
                ImportOrderNotes = settings.ImportOrderNotes,
                PlaceholderProductsForDeletedProducts = settings.PlaceholderProductsForDeletedProducts,
                AdjustStockOnOrderImport = settings.AdjustStockOnOrderImport,
                ImportDiscounts = settings.ImportDiscounts,
                ImportExpiredDiscounts = settings.ImportExpiredDiscounts,
                RecordDiscountUsage = settings.RecordDiscountUsage,
                ImportPages = settings.ImportPages,
                TopicTemplateId = settings.TopicTemplateId,
                ImportPolicies = settings.ImportPolicies,
                MapPoliciesToNopTopics = settings.MapPoliciesToNopTopics,
                TermsPageSlug = settings.TermsPageSlug,
                PrivacyPageSlug = settings.PrivacyPageSlug,
                ShippingPageSlug = settings.ShippingPageSlug,
                ImportPosts = settings.ImportPosts,
                BlogLanguageId = settings.BlogLanguageId,
                PostCategoriesAsTags = settings.PostCategoriesAsTags,
                ImportComments = settings.ImportComments,
                ImportRedirects = settings.ImportRedirects,
                UrlMappingsText = settings.UrlMappingsText,
                RedirectsEnabled = settings.RedirectsEnabled,
                RedirectStatusCode = settings.RedirectStatusCode,
                RedirectPreserveQueryString = settings.RedirectPreserveQueryString,
                MaterializeProductRedirects = settings.MaterializeProductRedirects,
                FailOnErrorThresholdPercent = settings.FailOnErrorThresholdPercent,
                LogModeId = (int)settings.LogMode,
                StaleAfterMinutes = defaultSettings.StaleAfterMinutes,
                AutoResumeAfterRestart = defaultSettings.AutoResumeAfterRestart,
                StagingRetentionDays = defaultSettings.StagingRetentionDays,
                PasswordRecoveryBatchSize = defaultSettings.PasswordRecoveryBatchSize,
                LogRetentionDays = defaultSettings.LogRetentionDays,
                showDebugInfo = defaultSettings.showDebugInfo,
                IsConfigured = MigrationSettingsService.HasCredentials(settings),
                Connection = _checkedConnection,
            };

            // Dates are stored in UTC and converted to the current user's time zone for display,
            // so a stored 10:00 UTC shows as 12:00 for a user at UTC+2. A stored null stays null
            // and is never passed to the converter, which only accepts a value.
            model.OrdersFromDate = settings.OrdersFromDateUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersFromDateUtc.Value, DateTimeKind.Utc)
                : null;
            // Converted in the same way as the lower bound but independently of it, so either end
            // of the order date range can be set or left empty without affecting the other.
            model.OrdersToDate = settings.OrdersToDateUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersToDateUtc.Value, DateTimeKind.Utc)
                : null;

            // Override flags are computed only when a specific store is selected. At scope 0 they
            // keep the model's defaults, because there is no store-level value to compare against
            // the all-stores one.
            if (storeScope > 0)
            {
                // The || short-circuits, so the ApiKey lookup runs only when no SiteUrl value is
                // stored for this store. One database check is saved when the URL is already
                // overridden.
                var credentialsOverridden = await _settingService.SettingExistsAsync(settings, x => x.SiteUrl, storeScope)
                    || await _settingService.SettingExistsAsync(settings, x => x.ApiKey, storeScope);
                // Both credential fields share one flag, so the page treats URL and key as a pair.
                // For example, a store that overrides only the key still shows both fields as
                // overridden, and both are saved together.
                model.SiteUrl_OverrideForStore = credentialsOverridden;
                model.ApiKey_OverrideForStore = credentialsOverridden;
                // Each SettingExistsAsync call checks whether a value is stored for this exact
                // store id, for the property picked by the lambda. The calls are awaited one after
                // another, one per setting, so this branch makes many round trips on every page
                // load.
                model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
                model.ProductsApiVersionId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductsApiVersion, storeScope);
                model.RequestsPerMinute_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RequestsPerMinute, storeScope);
                model.LimitToTargetStore_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LimitToTargetStore, storeScope);
                model.ImportCategories_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCategories, storeScope);
                model.MatchExistingCategoriesBySlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingCategoriesBySlug, storeScope);
                model.CategoriesParentCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CategoriesParentCategoryId, storeScope);
                model.ImportCsvCategories_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCsvCategories, storeScope);
                model.ImportProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportProducts, storeScope);
                model.ProductPublishModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductPublishMode, storeScope);
                model.ImportHiddenProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportHiddenProducts, storeScope);
                model.ImportServiceProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportServiceProducts, storeScope);
                model.ImportGiftCardProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportGiftCardProducts, storeScope);
                model.ImportDownloadProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDownloadProducts, storeScope);
                model.PublishDownloadProductsWithoutFile_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PublishDownloadProductsWithoutFile, storeScope);
                // The model and setting names differ here: the model's MatchExistingProductsById
                // flag checks the MatchExistingProductsBy enum setting. The same pattern holds for
                // the other enum-backed fields ending in Id.
                model.MatchExistingProductsById_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingProductsBy, storeScope);
                model.ImportTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTags, storeScope);
                model.GenerateShortDescription_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GenerateShortDescription, storeScope);
                model.ProductSkuForMultiVariant_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductSkuForMultiVariant, storeScope);
                model.DefaultTaxCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultTaxCategoryId, storeScope);
                model.DefaultWarehouseId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultWarehouseId, storeScope);
                model.SanitizeHtml_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SanitizeHtml, storeScope);
                model.UnwrapSquarespaceBlocks_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnwrapSquarespaceBlocks, storeScope);
                model.ContentImagesModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ContentImagesMode, storeScope);
                model.DownloadImages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DownloadImages, storeScope);
                model.ImageDownloadParallelism_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImageDownloadParallelism, storeScope);
                model.SkipImagesLargerThanMb_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipImagesLargerThanMb, storeScope);
                model.ImportVariantImagesAsCombinationPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportVariantImagesAsCombinationPictures, storeScope);
                model.RemoveMissingPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RemoveMissingPictures, storeScope);
                model.ImportInventory_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInventory, storeScope);
                model.OverwriteExisting_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteExisting, storeScope);
                model.UpdateOnlyChanged_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UpdateOnlyChanged, storeScope);
                model.OverwriteAdminEditableFields_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteAdminEditableFields, storeScope);
                model.ImportCustomers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomers, storeScope);
                model.ImportNonCustomerProfiles_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportNonCustomerProfiles, storeScope);
                model.SubscribeNonCustomerProfiles_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SubscribeNonCustomerProfiles, storeScope);
                // PasswordModeId pairs with the PasswordMode enum setting. FixedPassword on the
                // next line has its own independent flag, so the mode and the password can be
                // overridden separately.
                model.PasswordModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PasswordMode, storeScope);
                model.FixedPassword_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FixedPassword, storeScope);
                model.SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendPasswordRecoveryOnlyToCustomersWithOrders, storeScope);
                model.DefaultCustomerRoleSystemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultCustomerRoleSystemName, storeScope);
                model.ExtraCustomerRoleSystemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExtraCustomerRoleSystemName, storeScope);
                model.ImportCustomersWithoutEmailAsGuests_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomersWithoutEmailAsGuests, storeScope);
                model.AllowInvalidEmails_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowInvalidEmails, storeScope);
                model.ImportNewsletterSubscriptions_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportNewsletterSubscriptions, storeScope);
                model.ImportOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrders, storeScope);
                // The displayed OrdersFromDate flag checks the stored OrdersFromDateUtc key,
                // because the override exists on the stored UTC value and not on the converted one
                // shown in the form.
                model.OrdersFromDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersFromDateUtc, storeScope);
                model.OrdersToDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersToDateUtc, storeScope);
                model.ImportCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCancelledOrders, storeScope);
                model.ImportTestOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTestOrders, storeScope);
                model.ImportUnpaidOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportUnpaidOrders, storeScope);
                // OrderNumberModeId maps to the OrderNumberMode enum setting, while
                // OrderNumberPrefix on the next line is a plain value with its own flag.
                model.OrderNumberModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberMode, storeScope);
                model.OrderNumberPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberPrefix, storeScope);
                model.PricesIncludeTaxModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PricesIncludeTaxMode, storeScope);
                model.UnknownCurrencyModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnknownCurrencyMode, storeScope);
                model.PaymentMethodFromGateway_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentMethodFromGateway, storeScope);
                model.ImportTransactions_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTransactions, storeScope);
                model.CreateShipmentsFromFulfillments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateShipmentsFromFulfillments, storeScope);
                model.ImportOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrderNotes, storeScope);
                model.PlaceholderProductsForDeletedProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PlaceholderProductsForDeletedProducts, storeScope);
                model.AdjustStockOnOrderImport_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdjustStockOnOrderImport, storeScope);
                model.ImportDiscounts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDiscounts, storeScope);
                model.ImportExpiredDiscounts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportExpiredDiscounts, storeScope);
                model.RecordDiscountUsage_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RecordDiscountUsage, storeScope);
                model.ImportPages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPages, storeScope);
                model.TopicTemplateId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TopicTemplateId, storeScope);
                model.ImportPolicies_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPolicies, storeScope);
                model.MapPoliciesToNopTopics_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MapPoliciesToNopTopics, storeScope);
                model.TermsPageSlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TermsPageSlug, storeScope);
                model.PrivacyPageSlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PrivacyPageSlug, storeScope);
                model.ShippingPageSlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShippingPageSlug, storeScope);
                model.ImportPosts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPosts, storeScope);
                model.BlogLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BlogLanguageId, storeScope);
                model.PostCategoriesAsTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PostCategoriesAsTags, storeScope);
                model.ImportComments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportComments, storeScope);
                model.ImportRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportRedirects, storeScope);
                model.UrlMappingsText_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UrlMappingsText, storeScope);
                model.RedirectsEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectsEnabled, storeScope);
                model.RedirectStatusCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectStatusCode, storeScope);
                model.RedirectPreserveQueryString_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectPreserveQueryString, storeScope);
                model.MaterializeProductRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaterializeProductRedirects, storeScope);
                model.FailOnErrorThresholdPercent_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FailOnErrorThresholdPercent, storeScope);
                // LogMode is the last store-overridable setting checked. StaleAfterMinutes,
                // AutoResumeAfterRestart, StagingRetentionDays, PasswordRecoveryBatchSize,
                // LogRetentionDays and showDebugInfo come from defaultSettings and have no
                // override flag.
                model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeScope);
            }

            // Runs after all values and override flags are set on the model, so it receives a
            // fully populated model; which lists it adds is decided in that method.
            await PrepareListsAsync(model);
            // Unlike PrepareListsAsync, this call receives storeScope explicitly, so the
            // upload-related data it adds can depend on the chosen store.
            await PrepareUploadsAsync(model, storeScope);

            // GetAttributeAsync<bool> returns false when the customer has no saved attribute, so
            // every Hide flag is false for an admin who has never set it. These flags belong to
            // the customer, not to a store, so the same admin sees the same hidden blocks in every
            // store scope.
            model.HideConnectionBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarespaceMigrationDefaults.HideConnectionBlock);
            model.HideCatalogBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarespaceMigrationDefaults.HideCatalogBlock);
            model.HideCustomersBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarespaceMigrationDefaults.HideCustomersBlock);
            model.HideOrdersBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarespaceMigrationDefaults.HideOrdersBlock);
            model.HideContentBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarespaceMigrationDefaults.HideContentBlock);
            model.HideJobBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarespaceMigrationDefaults.HideJobBlock);
            // Hiding the debug block is a per-admin preference and is separate from showDebugInfo,
            // which always comes from the all-stores settings loaded above.
            model.HideDebugBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, SquarespaceMigrationDefaults.HideDebugBlock);

            // The view is named by its full path, so the plugin's own Configure.cshtml is used
            // rather than a view found by controller and action name. Moving or renaming that file
            // means changing this string.
            return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/SquarespaceMigrationSettings/Configure.cshtml", model);
        }
    }
}
