/*
 * Backs the plugin's admin configuration page. It fills a ConfigurationModel with dropdown choices
 * and upload status, and accepts the uploaded import files. PrepareListsAsync builds the select
 * lists from enums and from store data: tax categories, warehouses, topic templates, languages and
 * customer roles. PrepareUploadsAsync resolves the target store, shows what is already uploaded
 * there and summarises the parsed URL mappings. SaveUploadAsync first persists the form's settings
 * and then checks and stores one file. It reports every outcome through the notification service
 * and clears the connection cache only after a file has been stored.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using Nop.Services.Topics;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Controllers;

public partial class SquarespaceMigrationSettingsController : BaseAdminController
{
    #region Fields

    protected const string LocaleKey = "MelveVo.SquarespaceMigration.";

    protected readonly ZENDATRALogger _zendatraLogger;

    protected readonly ICustomerService _customerService;
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreContext _storeContext;
    protected readonly ITaxCategoryService _taxCategoryService;
    protected readonly ITopicTemplateService _topicTemplateService;
    protected readonly IWarehouseService _warehouseService;
    protected readonly IWorkContext _workContext;
    protected readonly MigrationSettingsService _migrationSettingsService;
    protected readonly UploadedFileService _uploadedFileService;

    protected ConnectionInfoModel _checkedConnection;

    #endregion

    #region Ctor

    public SquarespaceMigrationSettingsController(ZENDATRALogger zendatraLogger,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        ITaxCategoryService taxCategoryService,
        ITopicTemplateService topicTemplateService,
        IWarehouseService warehouseService,
        IWorkContext workContext,
        MigrationSettingsService migrationSettingsService,
        UploadedFileService uploadedFileService)
    {
        _zendatraLogger = zendatraLogger;

        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _taxCategoryService = taxCategoryService;
        _topicTemplateService = topicTemplateService;
        _warehouseService = warehouseService;
        _workContext = workContext;
        _migrationSettingsService = migrationSettingsService;
        _uploadedFileService = uploadedFileService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Settings are loaded for store id 0 on every call, so the showDebugInfo flag stored there
    /// decides whether messages are logged, whatever the active store scope is.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        var settings = await _migrationSettingsService.LoadAsync(0);

        if (settings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// The key is appended to ResourcePrefix, so every caller passes a key that is relative to that
    /// prefix.
    /// </summary>
    protected async Task<string> ResourceAsync(string key)
    {
        return await _localizationService.GetResourceAsync(SquarespaceMigrationDefaults.ResourcePrefix + key);
    }

    /// <summary>
    /// The setting service's own cache, the all-settings dictionary entry and everything under the
    /// connection and redirect prefixes are removed, so the next reads go back to stored values.
    /// </summary>
    protected async Task ClearSettingsCacheAsync()
    {
        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        await _staticCacheManager.RemoveByPrefixAsync(SquarespaceMigrationDefaults.ConnectionCachePrefix);
        await _staticCacheManager.RemoveByPrefixAsync(SquarespaceMigrationDefaults.RedirectCachePrefix);
    }

    /// <summary>
    /// The value argument only selects the enum type; because markCurrentAsSelected is false, the
    /// member passed makes no difference. Each item is rebuilt with only Text and Value, so no
    /// Selected flag carries over and the view's bound value decides the selection.
    /// </summary>
    protected static async Task<IList<SelectListItem>> ToListAsync<TEnum>(TEnum value) where TEnum : struct
    {
        return (await value.ToSelectListAsync(markCurrentAsSelected: false))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
    }

    protected async Task PrepareListsAsync(ConfigurationModel model)
    {
        model.AvailableProductsApiVersions = await ToListAsync(ProductsApiVersion.V2);
        model.AvailableProductPublishModes = await ToListAsync(ProductPublishMode.AsInSquarespace);
        model.AvailableMatchExistingProductsBy = await ToListAsync(MatchExistingProductsBy.None);
        model.AvailableContentImagesModes = await ToListAsync(ContentImagesMode.Download);
        model.AvailablePasswordModes = await ToListAsync(PasswordMode.RandomPasswordNoEmail);
        model.AvailableOrderNumberModes = await ToListAsync(OrderNumberMode.SquarespaceNumber);
        model.AvailablePricesIncludeTaxModes = await ToListAsync(PricesIncludeTaxMode.Auto);
        model.AvailableUnknownCurrencyModes = await ToListAsync(UnknownCurrencyMode.UsePrimaryRate1);
        model.AvailableLogModes = await ToListAsync(MigrationLogMode.All);

        // Each store-data list starts with an entry whose value is "0", used here as the "none" or
        // default choice ahead of the real ids.
        model.AvailableTaxCategories.Add(new SelectListItem(await ResourceAsync("Admin.Fields.NotAssigned"), "0"));
        foreach (var category in await _taxCategoryService.GetAllTaxCategoriesAsync())
        {
            model.AvailableTaxCategories.Add(new SelectListItem(category.Name, category.Id.ToString()));
        }

        model.AvailableWarehouses.Add(new SelectListItem(await ResourceAsync("Admin.Configuration.Products.ProductEditorSettings.DefaultWarehouse"), "0"));
        foreach (var warehouse in await _warehouseService.GetAllWarehousesAsync())
        {
            model.AvailableWarehouses.Add(new SelectListItem(warehouse.Name, warehouse.Id.ToString()));
        }

        model.AvailableTopicTemplates.Add(new SelectListItem(await ResourceAsync("Admin.ContentManagement.Topics.Fields.TopicTemplate"), "0"));
        foreach (var template in await _topicTemplateService.GetAllTopicTemplatesAsync())
        {
            model.AvailableTopicTemplates.Add(new SelectListItem(template.Name, template.Id.ToString()));
        }

        model.AvailableLanguages.Add(new SelectListItem(await ResourceAsync("Admin.Common.All"), "0"));
        foreach (var language in await _languageService.GetAllLanguagesAsync(true))
        {
            model.AvailableLanguages.Add(new SelectListItem(language.Name, language.Id.ToString()));
        }

        // Only roles with a system name are offered, and Guests and Administrators are left out.
        // The item value is the role's system name, not its id.
        foreach (var role in (await _customerService.GetAllCustomerRolesAsync(true))
            .Where(role => !string.IsNullOrEmpty(role.SystemName) &&
                role.SystemName != NopCustomerDefaults.GuestsRoleName &&
                role.SystemName != NopCustomerDefaults.AdministratorsRoleName))
        {
            model.AvailableCustomerRoles.Add(new SelectListItem(role.Name, role.SystemName));
        }

        // If the saved default role is not among the offered roles (for example a saved
        // "Administrators", which the filter above removes), it is added back with its system name
        // as text. Without this the dropdown could not show the stored value.
        if (!string.IsNullOrEmpty(model.DefaultCustomerRoleSystemName) &&
            !model.AvailableCustomerRoles.Any(item => item.Value == model.DefaultCustomerRoleSystemName))
        {
            model.AvailableCustomerRoles.Add(new SelectListItem(model.DefaultCustomerRoleSystemName, model.DefaultCustomerRoleSystemName));
        }

        // These are the only two status-code choices, and their values are the numeric codes from
        // SquarespaceMigrationDefaults.
        model.AvailableRedirectStatusCodes.Add(new SelectListItem(await ResourceAsync("MelveVo.SquarespaceMigration.Redirects.StatusCode.Fields.RecommendedMigration"), SquarespaceMigrationDefaults.RecommendedMigrationStatusCode.ToString()));
        model.AvailableRedirectStatusCodes.Add(new SelectListItem(await ResourceAsync("MelveVo.SquarespaceMigration.Redirects.StatusCode.Fields.RecommendedNoMigration"), SquarespaceMigrationDefaults.RecommendedNoMigrationStatusCode.ToString()));
    }

    protected async Task PrepareUploadsAsync(ConfigurationModel model, int storeScope)
    {
        // Uploads belong to the store resolved from the scope, not necessarily to the scope
        // itself; a result of 0 or less means there is no store to read uploads from.
        model.UploadStoreId = await _migrationSettingsService.GetTargetStoreIdAsync(storeScope);

        if (model.UploadStoreId > 0)
        {
            // The with expression returns a copy of the record from the service, so setting
            // UploadedOn below changes only the model's copy and not the object the service
            // returned.
            model.SiteExportUpload = await _uploadedFileService.GetInfoAsync(model.UploadStoreId, UploadKind.SiteExport) with { };
            model.ProductsCsvUpload = await _uploadedFileService.GetInfoAsync(model.UploadStoreId, UploadKind.ProductsCsv) with { };
        }
        else
        {
            // With no target store, empty infos that carry only KindId still give the view one
            // object per upload kind.
            model.SiteExportUpload = new UploadInfoModel { KindId = (int)UploadKind.SiteExport };
            model.ProductsCsvUpload = new UploadInfoModel { KindId = (int)UploadKind.ProductsCsv };
        }

        foreach (var upload in new[] { model.SiteExportUpload, model.ProductsCsvUpload })
        {
            // Only uploads with a UTC timestamp get a display value. It is converted to the
            // current user's time zone and formatted with the "g" pattern (short date plus short
            // time).
            if (upload.UploadedOnUtc.HasValue)
            {
                upload.UploadedOn = (await _dateTimeHelper.ConvertToUserTimeAsync(upload.UploadedOnUtc.Value, DateTimeKind.Utc)).ToString("g");
            }
        }

        // The mapping text is parsed again just to report counts. The listed ignored lines are
        // capped at 20, each shown as "lineNumber: reason", while UrlMappingIgnoredCount keeps the
        // full total.
        var mapping = UrlMappingParser.Parse(model.UrlMappingsText);

        model.UrlMappingRules = mapping.Rules.Count;
        model.UrlMappingIgnoredCount = mapping.Ignored.Count;
        model.UrlMappingIgnored = mapping.Ignored.Take(20).Select(line => $"{line.LineNumber}: {line.Reason}").ToList();
    }

    /// <summary>
    /// Stores one import file of the given kind for the target store. The extension must include
    /// its leading dot, because it is compared with Path.GetExtension output.
    /// </summary>
    protected async Task SaveUploadAsync(ConfigurationModel model, UploadKind kind, IFormFile file, string extension)
    {
        // Settings are saved before the file is checked, so edits made on the form survive even
        // when the upload is then rejected. The remaining settings are saved only when ModelState
        // is valid.
        await SaveDebugSettingsAsync(model);

        if (ModelState.IsValid)
        {
            await SaveSettingsAsync(model);
        }

        // A missing or zero-length file produces a warning rather than an error, and nothing is
        // stored.
        if (file == null || file.Length == 0)
        {
            _notificationService.WarningNotification(await ResourceAsync("MelveVo.SquarespaceMigration.Configuration.Uploads.Required"));
            return;
        }

        if (file.Length > SquarespaceMigrationDefaults.MaxUploadBytes)
        {
            _notificationService.ErrorNotification(string.Format(await ResourceAsync("MelveVo.SquarespaceMigration.Configuration.Uploads.TooLarge"), 200L));
            return;
        }

        // The comparison ignores case, so "export.XML" gives ".XML" and matches ".xml". Any
        // mismatch stops the upload before anything is stored.
        if (!string.Equals(Path.GetExtension(file.FileName ?? string.Empty), extension, StringComparison.OrdinalIgnoreCase))
        {
            _notificationService.ErrorNotification(string.Format(await ResourceAsync("MelveVo.SquarespaceMigration.Configuration.Uploads.WrongType"), extension));
            return;
        }

        // The store is resolved here from the active scope in the same way as in
        // PrepareUploadsAsync, so the file lands in the store the page shows.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var storeId = await _migrationSettingsService.GetTargetStoreIdAsync(storeScope);

        try
        {
            var info = await _uploadedFileService.SaveAsync(storeId, kind, file);

            // The connection cache is cleared only after a successful save, so later connection
            // checks see the new file. A failed save leaves the cache untouched.
            await _migrationSettingsService.ClearConnectionCacheAsync();

            // This entry appears only when debug info is enabled (see LogMessageAsync). ItemCounts
            // is joined with ", " into the bracketed list.
            await LogMessageAsync($"Import file '{kind}' uploaded: {file.FileName}, {file.Length} bytes, store {storeId}, items [{string.Join(", ", info.ItemCounts)}");

            _notificationService.SuccessNotification(await ResourceAsync("MelveVo.SquarespaceMigration.Configuration.Uploads.Success"));

            // Each warning returned with the saved info becomes its own notification, shown after
            // the success message.
            foreach (var warning in info.Warnings)
            {
                _notificationService.WarningNotification(warning);
            }
        }
        catch (InvalidDataException exception)
        {
            // Bad file content and I/O failures produce the same "Invalid" message filled with the
            // exception text. Exceptions of any other type are not caught here and propagate to
            // the caller.
            _notificationService.ErrorNotification(string.Format(await ResourceAsync("MelveVo.SquarespaceMigration.Configuration.Uploads.Invalid"), exception.Message));
        }
        catch (IOException exception)
        {
            _notificationService.ErrorNotification(string.Format(await ResourceAsync("MelveVo.SquarespaceMigration.Configuration.Uploads.Invalid"), exception.Message));
        }
    }

    #endregion
}
