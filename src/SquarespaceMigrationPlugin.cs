/*
 * Hooks the Squarespace migration plugin into nopCommerce's plugin lifecycle. Install writes a
 * complete default settings object, then ensures a watchdog schedule task and installs locale
 * strings. Uninstall removes the generic attributes under the plugin's key prefix, the settings,
 * the task, the locale strings and the uploaded files. Update raises the stored settings version
 * and repeats the task and locale steps. InstallScheduleTasksAsync is shared by install and update
 * and looks the task up by type first, so repeating it never adds a second task.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit
{
    /// <summary>
    /// Squarespace Migration Toolkit plugin.
    /// </summary>
    public class SquarespaceMigrationPlugin : BasePlugin, IMiscPlugin
    {
        /// <summary>
        /// Injected services: the generic attribute repository and the uploaded-file service are
        /// used only during uninstall, and the URL helper only to build the configuration link.
        /// </summary>
        protected readonly INopUrlHelper _nopUrlHelper;
        protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
        protected readonly IScheduleTaskService _scheduleTaskService;
        protected readonly ISettingService _settingService;
        protected readonly UploadedFileService _uploadedFileService;

        public SquarespaceMigrationPlugin(INopUrlHelper nopUrlHelper,
            IRepository<GenericAttribute> genericAttributeRepository,
            IScheduleTaskService scheduleTaskService,
            ISettingService settingService,
            UploadedFileService uploadedFileService)
        {
            _nopUrlHelper = nopUrlHelper;
            _genericAttributeRepository = genericAttributeRepository;
            _scheduleTaskService = scheduleTaskService;
            _settingService = settingService;
            _uploadedFileService = uploadedFileService;
        }

        /// <summary>
        /// Method that handles the installation of the plugin's schedule task
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        protected async Task InstallScheduleTasksAsync()
        {
            (string name, string type, int seconds) = SquarespaceMigrationDefaults.WatchdogTask;
            // The lookup matches on the type string only, so an existing task of the same type is
            // left unchanged even if its name or interval differs from the defaults.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
            if (task is not null)
                return;

            // The new task starts enabled, with LastEnabledUtc set to now, and StopOnError false
            // keeps a failing run from disabling later runs.
            task = new ScheduleTask
            {
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                Seconds = seconds,
                Name = name,
                Type = type,
                StopOnError = false
            };

            await _scheduleTaskService.InsertTaskAsync(task);
        }


        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // Resolves the configuration page from its named route, so the route registration and
            // this name must stay in step.
            return _nopUrlHelper.RouteUrl(SquarespaceMigrationDefaults.ConfigurationRouteName);
        }

        /// <summary>
        /// Install plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task InstallAsync()
        {
            // Every property is set explicitly, so a fresh install gets known values rather than
            // type defaults. Enabled starts false, with SiteUrl and ApiKey empty. Version is
            // written as 100, which equals the threshold in UpdateAsync, so a later update skips
            // the version bump.
            await _settingService.SaveSettingAsync(new SquarespaceMigrationSettings
            {
                // Connection & cadence
                Enabled = false,
                SiteUrl = string.Empty,
                ApiKey = string.Empty,
                ProductsApiVersion = ProductsApiVersion.V2,
                RequestsPerMinute = 240,
                LimitToTargetStore = false,

                // Categories
                ImportCategories = true,
                MatchExistingCategoriesBySlug = true,
                CategoriesParentCategoryId = 0,
                ImportCsvCategories = true,

                // Products
                ImportProducts = true,
                ProductPublishMode = ProductPublishMode.AsInSquarespace,
                ImportHiddenProducts = true,
                ImportServiceProducts = true,
                ImportGiftCardProducts = true,
                ImportDownloadProducts = true,
                PublishDownloadProductsWithoutFile = false,
                MatchExistingProductsBy = MatchExistingProductsBy.None,
                ImportTags = true,
                GenerateShortDescription = false,
                ProductSkuForMultiVariant = string.Empty,
                DefaultTaxCategoryId = 0,
                DefaultWarehouseId = 0,

                // Content
                SanitizeHtml = true,
                UnwrapSquarespaceBlocks = true,
                ContentImagesMode = ContentImagesMode.Download,

                // Images
                DownloadImages = true,
                ImageDownloadParallelism = 4,
                SkipImagesLargerThanMb = 20,
                ImportVariantImagesAsCombinationPictures = true,
                RemoveMissingPictures = false,

                // Inventory
                ImportInventory = true,

                // Updates
                OverwriteExisting = true,
                UpdateOnlyChanged = true,
                OverwriteAdminEditableFields = false,

                // Customers & users
                ImportCustomers = true,
                ImportNonCustomerProfiles = false,
                SubscribeNonCustomerProfiles = true,
                PasswordMode = PasswordMode.RandomPasswordNoEmail,
                FixedPassword = string.Empty,
                SendPasswordRecoveryOnlyToCustomersWithOrders = true,
                DefaultCustomerRoleSystemName = Nop.Core.Domain.Customers.NopCustomerDefaults.RegisteredRoleName,
                ExtraCustomerRoleSystemName = string.Empty,
                ImportCustomersWithoutEmailAsGuests = true,
                AllowInvalidEmails = false,
                ImportNewsletterSubscriptions = true,

                // Orders
                ImportOrders = true,
                OrdersFromDateUtc = null,
                OrdersToDateUtc = null,
                ImportCancelledOrders = true,
                ImportTestOrders = false,
                ImportUnpaidOrders = true,
                OrderNumberMode = OrderNumberMode.SquarespaceNumber,
                OrderNumberPrefix = "SQ-",
                PricesIncludeTaxMode = PricesIncludeTaxMode.Auto,
                UnknownCurrencyMode = UnknownCurrencyMode.UsePrimaryRate1,
                PaymentMethodFromGateway = true,
                ImportTransactions = true,
                CreateShipmentsFromFulfillments = true,
                ImportOrderNotes = true,
                PlaceholderProductsForDeletedProducts = true,
                AdjustStockOnOrderImport = false,

                // Discounts
                ImportDiscounts = true,
                ImportExpiredDiscounts = false,
                RecordDiscountUsage = true,

                // Pages
                ImportPages = true,
                TopicTemplateId = 0,
                ImportPolicies = true,
                MapPoliciesToNopTopics = true,
                TermsPageSlug = "terms",
                PrivacyPageSlug = "privacy",
                ShippingPageSlug = string.Empty,

                // Blog
                ImportPosts = true,
                BlogLanguageId = 0,
                PostCategoriesAsTags = true,
                ImportComments = true,

                // Redirects
                ImportRedirects = true,
                UrlMappingsText = string.Empty,
                RedirectsEnabled = true,
                RedirectStatusCode = SquarespaceMigrationDefaults.RecommendedMigrationStatusCode,
                RedirectPreserveQueryString = true,
                MaterializeProductRedirects = false,

                // Execution
                FailOnErrorThresholdPercent = 25,
                LogMode = MigrationLogMode.All,
                StaleAfterMinutes = 3,
                AutoResumeAfterRestart = true,
                StagingRetentionDays = 7,
                PasswordRecoveryBatchSize = 200,
                LogRetentionDays = 30,
                showDebugInfo = false,

                Version = 100,
            });

            // Runs after the settings are saved and adds nothing if a task of the watchdog type
            // already exists.
            await InstallScheduleTasksAsync();
            await InstallLocaleResources.InstallAsync();

            // The base call comes last, so the plugin is marked installed only if the settings,
            // task and locale steps all completed without throwing.
            await base.InstallAsync();
        }


        /// <summary>
        /// Uninstall plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UninstallAsync()
        {
            // Generic attributes
            await _genericAttributeRepository.DeleteAsync(c => c.Key.StartsWith("Squarespace."));

            //settings
            await _settingService.DeleteSettingAsync<SquarespaceMigrationSettings>();

            // Remove scheduled task
            var task = await _scheduleTaskService.GetTaskByTypeAsync(SquarespaceMigrationDefaults.WatchdogTask.Type);
            // By this point, every generic attribute whose key starts with "Squarespace." has been
            // deleted, whatever entity it belongs to, and so have the settings. The task is
            // deleted only if one of the watchdog type is found, so a missing task is not an
            // error.
            if (task is not null)
                await _scheduleTaskService.DeleteTaskAsync(task);

            // Locales
            await InstallLocaleResources.UnInstallAsync();

            // Remove uploaded files from tracking and disk.
            try
            {
                // Only IOException and UnauthorizedAccessException are swallowed here, so disk
                // problems do not block the rest of uninstall. Any other exception still aborts it
                // before the base call.
                await _uploadedFileService.DeleteAllAsync();
            }
            catch (IOException)
            {
                // Ignore disk I/O errors. Files may already be deleted.
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore permission errors.
            }

            await base.UninstallAsync();
        }

        /// <summary>
        /// Update plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Properties with no stored value keep their type default, so Version reads 0 when it
            // was never saved.
            var setting = await _settingService.LoadSettingAsync<SquarespaceMigrationSettings>();

            // Example: a stored Version of 0 becomes 100 and is saved, while a stored 100 or
            // higher skips this block.
            if (setting.Version < 100)
            {
                setting.Version = 100;
                // The expression overload saves only the Version property and leaves every other
                // stored setting untouched.
                await _settingService.SaveSettingAsync(setting, c => c.Version);

                // Clearing the settings cache makes later loads see the new Version rather than a
                // cached copy.
                await _settingService.ClearCacheAsync();
            }

            // Repeating the install step restores the watchdog task if none of its type exists,
            // without duplicating an existing one.
            await InstallScheduleTasksAsync();
            // Locale resources are refreshed on every update, whatever the version check above
            // decided.
            await InstallLocaleResources.UpdateAsync();         // New or updated resources
            await base.UpdateAsync(currentVersion, targetVersion);
        }
    }
}
