/*
 * Tests and summarizes a store's connection to a Squarespace site before a migration, and converts
 * the plugin settings to and from the form the options dialog edits. CheckConnectionAsync runs in
 * this order: upload status, credential check, then GetSiteInfoAsync, which reads the website
 * record and probes each API, then GetCountsAsync, which counts the items every migration step
 * would import. GetCachedConnectionAsync stores that result per store in the static cache, and
 * ClearConnectionCacheAsync drops it so the next call probes again. The static query and filter
 * builders are public.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using FluentValidation;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

/// <summary>
/// Represents the migration settings service
/// </summary>
public partial class MigrationSettingsService
{
    #region Fields

    /// <summary>
    /// Page cap for the paged counts when CheckConnectionAsync is called with maxPages of 0 or
    /// less, which keeps the test from reading whole catalogs.
    /// </summary>
    protected const int ConnectionCountPages = 4;

    protected readonly CurrencySettings _currencySettings;
    protected readonly ICurrencyService _currencyService;
    protected readonly ILocalizationService _localizationService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreService _storeService;
    protected readonly SquarespaceClient _client;
    protected readonly SquarespacePagedReader _pagedReader;
    protected readonly UploadedFileService _uploadedFileService;

    #endregion

    #region Ctor

    public MigrationSettingsService(CurrencySettings currencySettings,
        ICurrencyService currencyService,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        SquarespaceClient client,
        SquarespacePagedReader pagedReader,
        UploadedFileService uploadedFileService)
    {
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _localizationService = localizationService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _client = client;
        _pagedReader = pagedReader;
        _uploadedFileService = uploadedFileService;
    }

    #endregion

    #region Utilities

    protected async Task<string> ResourceAsync(string name)
    {
        // Names are given without the plugin prefix, so every lookup here shares one resource
        // namespace.
        return await _localizationService.GetResourceAsync(SquarespaceMigrationDefaults.ResourcePrefix + name);
    }

    /// <summary>
    /// Builds one count row. A null stepType gives StepTypeId 0, and the row is then named by the
    /// name argument, or left empty when that is null too.
    /// </summary>
    protected async Task<ConnectionCountModel> CountAsync(MigrationStepType? stepType, string name, Func<Task<(int Count, bool AtLeast)>> count)
    {
        var model = new ConnectionCountModel
        {
            StepTypeId = (int?)stepType ?? 0,
            Name = name ?? (stepType.HasValue
                ? await _localizationService.GetLocalizedEnumAsync(stepType.Value)
                : string.Empty)
        };

        // Only SquarespaceApiException is caught. The row then keeps its default Count and AtLeast
        // and carries the message, while any other exception reaches the caller.
        try
        {
            (model.Count, model.AtLeast) = await count();
        }
        catch (SquarespaceApiException ex)
        {
            model.Error = ex.Message;
        }

        return model;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Load the settings for the store scope
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    public virtual async Task<SquarespaceMigrationSettings> LoadAsync(int storeId = 0)
    {
        return await _settingService.LoadSettingAsync<SquarespaceMigrationSettings>(storeId);
    }

    /// <summary>
    /// Translate the store scope picker value into the store the settings are saved for
    /// </summary>
    /// <param name="storeScope">0 for the shared scope, a store ID otherwise</param>
    public virtual async Task<int> GetTargetStoreIdAsync(int storeScope)
    {
        // A positive scope is already a store ID. Example: stores (Id 3, DisplayOrder 0) and (Id
        // 1, DisplayOrder 1) with scope 0 give 3; with no stores at all the result is 0.
        if (storeScope > 0)
            return storeScope;

        //multi-store shops default to their first store, the settings are saved per store even in the shared scope
        return (await _storeService.GetAllStoresAsync())
            .OrderBy(store => store.DisplayOrder)
            .ThenBy(store => store.Id)
            .FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// Read the site details and probe every API the migration reads
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public virtual async Task<SiteInfo> GetSiteInfoAsync(SquarespaceMigrationSettings settings, int storeId, CancellationToken cancellationToken)
    {
        // The upload flags need a real store, so a store ID of 0 reports no uploads even when
        // files exist for some store.
        var site = new SiteInfo
        {
            SiteUrl = NormalizeSiteUrl(settings.SiteUrl),
            ProductsApiVersion = settings.ProductsApiVersion,
            HasSiteExport = storeId > 0 && _uploadedFileService.Exists(storeId, UploadKind.SiteExport),
            HasProductsCsv = storeId > 0 && _uploadedFileService.Exists(storeId, UploadKind.ProductsCsv),
            HasUrlMappings = UrlMappingParser.Parse(settings.UrlMappingsText).Rules.Any()
        };

        // A failed website read is not fatal. The site details simply stay unread, and
        // CheckConnectionAsync later warns about that.
        var website = await _client.SendAsync(settings, SquarespaceEndpoints.Website, null, cancellationToken);
        if (website.IsSuccess)
            site.ReadWebsite(website.Json);

        //a refused key or a missing endpoint denies the API, anything else (rejected parameters, rate limit, outage) leaves it unknown
        foreach (var requirement in SquarespaceEndpoints.ApiRequirements)
        {
            // Each requirement is probed one request at a time against the path that fits the
            // chosen products API version. Every probe counts against the rate limit.
            var (path, query, _) = SquarespaceEndpoints.GetProbe(requirement, settings.ProductsApiVersion);
            var response = await _client.SendAsync(settings, path, query, cancellationToken);

            // Every requirement lands in exactly one of the three collections, which is what the
            // per-API rows in CheckConnectionAsync rely on.
            if (response.IsSuccess)
                site.GrantedApis.Add(requirement);
            else if (response.StatusCode is 401 or 403 or 404)
                site.DeniedApis[requirement] = response.Error;
            else
                site.UnknownApis[requirement] = response.Error;
        }

        // Store pages are read fully here, not capped, so GetCountsAsync can reuse the count. When
        // the products API is not satisfied, the count stays unset.
        if (site.Satisfies(StepRequirement.ProductsApi))
        {
            try
            {
                site.StorePagesCount = (await _pagedReader.ReadAllAsync(settings, SquarespaceEndpoints.StorePages, null, SquarespaceEndpoints.StorePagesList, cancellationToken)).Count;
            }
            catch (SquarespaceApiException)
            {
                //the count stays unknown, the categories step reads the pages again
            }
        }

        return site;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Normalize the site URL the way the Squarespace API expects it, scheme://host[:port]
    /// </summary>
    public static string NormalizeSiteUrl(string url)
    {
        // Null, empty or blank input gives an empty string, which HasCredentials and
        // GetNotConfiguredMessageAsync treat as a missing site URL.
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        var raw = url.Trim();
        if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            raw = "https://" + raw;

        // Example: "localhost" parses but has no dot, so it is rejected with an empty result.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || string.IsNullOrEmpty(uri.Host)
            //a bare word is not a site address
            || !uri.Host.Contains('.'))
            return string.Empty;

        return uri.Scheme + "://" + uri.Host.ToLowerInvariant() + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Determine whether the required credentials are saved
    /// </summary>
    /// <param name="settings">Settings</param>
    public static bool HasCredentials(SquarespaceMigrationSettings settings)
    {
        // A null settings object counts as not configured. A key made only of spaces is also
        // treated as missing.
        return settings is not null && !string.IsNullOrEmpty(NormalizeSiteUrl(settings.SiteUrl)) && !string.IsNullOrWhiteSpace(settings.ApiKey);
    }

    /// <summary>
    /// Get the message telling the admin which settings are missing
    /// </summary>
    /// <param name="settings">Settings</param>
    public virtual async Task<string> GetNotConfiguredMessageAsync(SquarespaceMigrationSettings settings)
    {
        // Only one missing field is named, and the site URL takes precedence. Null settings are
        // reported as a missing site URL.
        var missing = string.IsNullOrEmpty(NormalizeSiteUrl(settings?.SiteUrl))
            ? await ResourceAsync("Fields.SiteUrl.Required")
            : await ResourceAsync("Fields.ApiKey.Required");

        // Trim removes the joining space when either resource is empty.
        return $"{await ResourceAsync("ConnectionTest.NotConfigured")} {missing}".Trim();
    }

    /// <summary>
    /// Builds the product type filter for the products listing.
    /// </summary>
    public static IDictionary<string, string> BuildProductsQuery(SquarespaceMigrationSettings settings)
    {
        // Version 1.1 always asks for physical and download products, and the three import flags
        // below have no effect on it.
        if (settings.ProductsApiVersion == ProductsApiVersion.V11)
            return new Dictionary<string, string> { [SquarespaceQueryParameters.Types] = SquarespaceQueryValues.Physical + "," + SquarespaceQueryValues.Download };

        // Physical products are always requested. Example: with service and download imports on
        // and gift cards off, the filter is physical, service and download joined by commas.
        var types = new List<string> { SquarespaceQueryValues.Physical };

        if (settings.ImportServiceProducts)
            types.Add(SquarespaceQueryValues.Service);

        if (settings.ImportGiftCardProducts)
            types.Add(SquarespaceQueryValues.GiftCard);

        if (settings.ImportDownloadProducts)
            types.Add(SquarespaceQueryValues.Download);

        return new Dictionary<string, string>
        {
            [SquarespaceQueryParameters.Types] = string.Join(",", types)
        };
    }

    /// <summary>
    /// Returns null rather than an empty dictionary when no filter applies, so callers pass no
    /// query at all.
    /// </summary>
    public static IDictionary<string, string> BuildOrdersQuery(SquarespaceMigrationSettings settings, bool withPaymentStates)
    {
        var query = new Dictionary<string, string>();

        if (settings.OrdersFromDateUtc.HasValue)
        {
            // The API can only filter on the modified date. The window runs from the configured
            // start to the moment of the call, and IsInOrderDates narrows it further on the
            // created date.
            query[SquarespaceQueryParameters.ModifiedAfter] = settings.OrdersFromDateUtc.Value.ToString(SquarespaceConstants.Iso8601Format, CultureInfo.InvariantCulture);
            query[SquarespaceQueryParameters.ModifiedBefore] = DateTime.UtcNow.ToString(SquarespaceConstants.Iso8601Format, CultureInfo.InvariantCulture);
        }

        // The flag adds the fulfillment states parameter, filled with the combined state list
        // below.
        if (withPaymentStates)
            query[SquarespaceQueryParameters.FulfillmentStates] = AllPaymentStates;

        return query.Any() ? query : null;
    }

    /// <summary>
    /// Comma-joined list of the five state values, in a fixed order.
    /// </summary>
    public static string AllPaymentStates { get; } = $"{SquarespaceQueryValues.Pending},{SquarespaceQueryValues.Failed},{SquarespaceQueryValues.Paid},{SquarespaceQueryValues.Refunded},{SquarespaceQueryValues.Canceled}";

    public static bool IsInOrderDates(SquarespaceMigrationSettings settings, JsonElement order)
    {
        //the API filters on the modified date, so the created date is checked here
        var createdOn = SquarespaceJson.Date(order, SquarespaceOrderFields.CreatedOn);
        // Orders without a readable created date are kept rather than dropped.
        if (!createdOn.HasValue)
            return true;

        // Both bounds are inclusive, and an unset bound does not limit. Example: from January 1
        // with no end date keeps an order created on January 1 at midnight.
        return (!settings.OrdersFromDateUtc.HasValue || createdOn.Value >= settings.OrdersFromDateUtc.Value)
            && (!settings.OrdersToDateUtc.HasValue || createdOn.Value <= settings.OrdersToDateUtc.Value);
    }

    /// <summary>
    /// Serialize the part of the settings the admin may change, the credentials stay out
    /// </summary>
    public static string ToOptionsJson(SquarespaceMigrationSettings settings)
    {
        //a copy, so the loaded settings are not changed
        var options = JsonConvert.DeserializeObject<SquarespaceMigrationSettings>(JsonConvert.SerializeObject(settings));
        // Credentials and URL mappings are blanked so they never reach the dialog. A saved
        // password shows only as the mask value, and an unset one as empty.
        options.ApiKey = string.Empty;
        options.FixedPassword = string.IsNullOrEmpty(settings.FixedPassword) ? string.Empty : SquarespaceMigrationDefaults.MaskedValue;
        options.UrlMappingsText = string.Empty;
        return JsonConvert.SerializeObject(options, Formatting.Indented);
    }

    /// <summary>
    /// Read the options edited in the dialog, keeping the credentials it never carried
    /// </summary>
    public static SquarespaceMigrationSettings FromOptionsJson(string optionsJson, SquarespaceMigrationSettings currentSettings)
    {
        // Empty, blank, unparsable input, and JSON that deserializes to null, all return the
        // currentSettings instance itself, unchanged.
        SquarespaceMigrationSettings options = null;
        if (!string.IsNullOrWhiteSpace(optionsJson))
        {
            try
            {
                options = JsonConvert.DeserializeObject<SquarespaceMigrationSettings>(optionsJson);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                //invalid options keep the current settings
            }
        }

        if (options is null)
            return currentSettings;

        // These values are always taken from the current settings, so the dialog cannot change
        // them, including the mask value it received for the password.
        options.SiteUrl = currentSettings.SiteUrl;
        options.ApiKey = currentSettings.ApiKey;
        options.ProductsApiVersion = currentSettings.ProductsApiVersion;
        options.RequestsPerMinute = currentSettings.RequestsPerMinute;
        options.FixedPassword = currentSettings.FixedPassword;
        options.UrlMappingsText = currentSettings.UrlMappingsText;
        options.showDebugInfo = currentSettings.showDebugInfo;

        return options;
    }

    /// <summary>
    /// Count every endpoint the connection granted
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="site">The authenticated site</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="maxPages">Highest page counted for the paged endpoints</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public virtual async Task<IList<ConnectionCountModel>> GetCountsAsync(SquarespaceMigrationSettings settings, SiteInfo site, int storeId, int maxPages, CancellationToken cancellationToken)
    {
        // The rows are added in a fixed order: categories, products, variants, inventory,
        // customers, discounts, orders, posts, pages, redirects. The variants row reads the
        // products row through counts[^1], so the order matters.
        var counts = new List<ConnectionCountModel>();

        var notAvailable = await ResourceAsync("ConnectionTest.CountNotAvailable");

        //an endpoint the site does not grant is listed without being counted
        async Task<ConnectionCountModel> CountIfGrantedAsync(MigrationStepType stepType, StepRequirement requirement, Func<Task<(int Count, bool AtLeast)>> count, string name = null)
        {
            // A row for an ungranted API has no count, only the not-available text. A custom name
            // always gives StepTypeId 0, whether or not the API is granted.
            if (!site.Satisfies(requirement))
            {
                return new ConnectionCountModel
                {
                    StepTypeId = name is null ? (int)stepType : 0,
                    Name = name ?? await _localizationService.GetLocalizedEnumAsync(stepType),
                    Error = notAvailable
                };
            }

            return await CountAsync(name is null ? stepType : null, name, count);
        }

        //a headless store adds no pages, so only the CSV ones are counted there
        var csvCategories = 0;
        // CSV categories are added only when the option is on and a CSV was uploaded for this
        // store. ElementAtOrDefault gives 0 when the CSV info holds fewer than three counts.
        if (settings.ImportCsvCategories && site.HasProductsCsv)
        {
            var csvInfo = await _uploadedFileService.GetInfoAsync(storeId, UploadKind.ProductsCsv);
            //the count follows the filters the import applies, so it matches the imported categories
            csvCategories = csvInfo.ItemCounts.ElementAtOrDefault(2);
        }

        // Categories are never capped, so AtLeast is always false. The store pages are read again
        // only when GetSiteInfoAsync could not count them.
        counts.Add(await CountIfGrantedAsync(MigrationStepType.Categories, StepRequirement.ProductsApi, async () =>
        {
            //store pages, folders and groups are counted separately, so they are added to stay in line with the import
            var pages = site.StorePagesCount
                ?? (await _pagedReader.ReadAllAsync(settings, SquarespaceEndpoints.StorePages, null, SquarespaceEndpoints.StorePagesList, cancellationToken)).Count;

            return (pages + csvCategories, false);
        }));

        //the variants are read from the product listings in the same pass, so the import does not read them again;
        //the count is only shown once every loaded product reported its variants
        var variants = 0;
        var variantsKnown = true;

        // The products count is reused to total the variants, since the callback runs for each
        // product on the pages that are read.
        counts.Add(await CountIfGrantedAsync(MigrationStepType.Products, StepRequirement.ProductsApi, () => _pagedReader.CountAsync(
            settings,
            SquarespaceEndpoints.GetProductsPath(settings.ProductsApiVersion),
            BuildProductsQuery(settings),
            SquarespaceEndpoints.ProductsList,
            maxPages,
            cancellationToken,
            null,
            product =>
            {
                // Example: a product with three variants, a product with an empty variants array,
                // and a physical product with no variants field give 3 + 1 + 1 = 5. Any other
                // product without variants makes the total unknown.
                if (SquarespaceJson.TryGet(product, SquarespaceFields.Product.Variants, out var productVariants)
                    && productVariants.ValueKind == JsonValueKind.Array)
                    variants += Math.Max(1, productVariants.GetArrayLength());
                else if (string.Equals(SquarespaceJson.Str(product, SquarespaceFields.Product.TypeField), SquarespaceTypes.PhysicalProduct, StringComparison.OrdinalIgnoreCase))
                    variants++;
                else
                    variantsKnown = false;

                return 1;
            })));

        // This is the products row just added, so the variants row copies its AtLeast flag and its
        // error.
        var products = counts[^1];
        // A failed or unavailable products count also leaves the variants count empty.
        counts.Add(new ConnectionCountModel
        {
            StepTypeId = 0,
            Name = await ResourceAsync("ConnectionTest.Count.Variants"),
            Count = products.Count is not null && variantsKnown ? variants : null,
            AtLeast = products.AtLeast,
            Error = products.Error ?? (variantsKnown ? null : await ResourceAsync("Admin.Plugins.Misc.SquarespaceMigrationToolkit.ConnectionTest.Variants.Untested"))
        });

        counts.Add(await CountIfGrantedAsync(MigrationStepType.Inventory, StepRequirement.InventoryApi, () => _pagedReader.CountAsync(settings, SquarespaceEndpoints.Inventory, null, SquarespaceEndpoints.InventoryList, maxPages, cancellationToken, null, null)));
        // Non-customer profiles are counted only when the import includes them; otherwise
        // customers and website contributors are counted.
        counts.Add(await CountIfGrantedAsync(MigrationStepType.Customers, StepRequirement.ProfilesApi, () => _pagedReader.CountAsync(settings, SquarespaceEndpoints.Profiles, null, SquarespaceEndpoints.ProfilesList, maxPages, cancellationToken, profile =>
        {
            return settings.ImportNonCustomerProfiles
                || SquarespaceJson.Bool(profile, SquarespaceProfileFields.IsCustomer, false)
                || SquarespaceJson.Bool(profile, SquarespaceWebsiteFields.IsWebsiteContributor, false);
        }, null)));
        // Discounts use offset paging in creation order, with a quarter of the page cap but at
        // least one page. Example: maxPages 4 gives 1 page, and 10 gives 2.
        counts.Add(await CountIfGrantedAsync(MigrationStepType.Discounts, StepRequirement.DiscountsApi, () => _pagedReader.CountOffsetAsync(settings, SquarespaceEndpoints.Discounts, new Dictionary<string, string> { ["sortBy"] = SquarespaceOrdering.CreatedAsc }, SquarespaceEndpoints.DiscountsList, SquarespaceMigrationDefaults.DiscountsPageSize, Math.Max(1, maxPages / 4), cancellationToken)));
        // The API filters on the modified date, and the predicate then drops orders created
        // outside the configured dates.
        counts.Add(await CountIfGrantedAsync(MigrationStepType.Orders, StepRequirement.OrdersApi, () => _pagedReader.CountAsync(settings, SquarespaceEndpoints.Orders, BuildOrdersQuery(settings, false), SquarespaceEndpoints.OrdersList, maxPages, cancellationToken, order => IsInOrderDates(settings, order), null)));

        // Posts and pages come from the uploaded site export, not the API. Without a store there
        // is no upload to read.
        var exportInfo = storeId > 0 ? await _uploadedFileService.GetInfoAsync(storeId, UploadKind.SiteExport) : new UploadInfoModel();
        // Index 0 of the export counts is posts and index 1 is pages. A missing count reads as 0
        // through ElementAtOrDefault.
        counts.Add(new ConnectionCountModel
        {
            StepTypeId = (int)MigrationStepType.Posts,
            Name = await _localizationService.GetLocalizedEnumAsync(MigrationStepType.Posts),
            Count = exportInfo.Exists ? exportInfo.ItemCounts.ElementAtOrDefault(0) : null,
            Error = exportInfo.Exists ? exportInfo.Error : await ResourceAsync("ConnectionTest.CountNeedsExport")
        });
        counts.Add(new ConnectionCountModel
        {
            StepTypeId = (int)MigrationStepType.Pages,
            Name = await _localizationService.GetLocalizedEnumAsync(MigrationStepType.Pages),
            Count = exportInfo.Exists ? exportInfo.ItemCounts.ElementAtOrDefault(1) : null,
            Error = exportInfo.Exists ? exportInfo.Error : await ResourceAsync("ConnectionTest.CountNeedsExport")
        });
        // Redirects come only from the saved URL mapping text, so this row never has an error.
        counts.Add(new ConnectionCountModel
        {
            StepTypeId = (int)MigrationStepType.Redirects,
            Name = await _localizationService.GetLocalizedEnumAsync(MigrationStepType.Redirects),
            Count = UrlMappingParser.Parse(settings.UrlMappingsText).Rules.Count
        });

        return counts;
    }

    /// <summary>
    /// Check the connection and collect the samples the connection dialog shows
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="maxPages">Highest page counted for the paged endpoints, 0 for the default</param>
    public virtual async Task<ConnectionInfoModel> CheckConnectionAsync(SquarespaceMigrationSettings settings, int storeId, CancellationToken cancellationToken, int maxPages = 0)
    {
        // The result is filled step by step and returned early on each failure, so the dialog
        // still shows the uploads and mapping count when the connection cannot be made.
        var result = new ConnectionInfoModel
        {
            CheckedOnUtc = DateTime.UtcNow,
            SiteUrl = NormalizeSiteUrl(settings.SiteUrl),
            ProductsApiVersion = await _localizationService.GetLocalizedEnumAsync(settings.ProductsApiVersion)
        };

        foreach (var uploadKind in new[] { UploadKind.SiteExport, UploadKind.ProductsCsv })
        {
            // Both upload rows are always present. Without a store each row carries only its kind.
            result.Uploads.Add(storeId > 0 ? await _uploadedFileService.GetInfoAsync(storeId, uploadKind) : new UploadInfoModel { KindId = (int)uploadKind });
        }

        result.UrlMappingRules = UrlMappingParser.Parse(settings.UrlMappingsText).Rules.Count;

        // No request is sent until a site URL and key are saved.
        if (!HasCredentials(settings))
        {
            result.Error = await GetNotConfiguredMessageAsync(settings);
            return result;
        }

        SiteInfo site;
        try
        {
            // An API exception ends the check with its message as the error, and no per-API rows
            // are added.
            site = await GetSiteInfoAsync(settings, storeId, cancellationToken);
        }
        catch (SquarespaceApiException ex)
        {
            result.Error = ex.Message;
            return result;
        }

        //one row per endpoint, the ones the site does not grant stay listed so the admin can see what is missing
        foreach (var requirement in SquarespaceEndpoints.ApiRequirements)
        {
            // The row name is the probe path. Denied reasons take precedence over unknown ones,
            // and granted APIs have no reason.
            result.Apis.Add(new ConnectionApiModel
            {
                RequirementId = (int)requirement,
                Name = SquarespaceEndpoints.GetProbe(requirement, settings.ProductsApiVersion).Path,
                Granted = site.GrantedApis.Contains(requirement),
                Unknown = site.UnknownApis.ContainsKey(requirement),
                Reason = site.DeniedApis.TryGetValue(requirement, out var reason)
                    ? reason
                    : site.UnknownApis.TryGetValue(requirement, out var unknownReason) ? unknownReason : null
            });
        }

        // Lists each requirement the site satisfies, taken from all values of the enum, so the
        // dialog can tell which steps can run.
        result.SatisfiedRequirementIds = Enum.GetValues<StepRequirement>().Where(site.Satisfies).Select(requirement => (int)requirement).ToList();

        //otherwise every step finishes immediately as skipped and the plugin looks done
        if (!site.GrantedApis.Any())
        {
            result.Error = await ResourceAsync("ConnectionTest.NoApisGranted");
            return result;
        }

        // Success is set only here, after at least one API was granted, and only then are the site
        // details copied.
        result.Success = true;
        result.SiteTitle = site.Title;
        result.SiteUrl = site.SiteUrl;
        result.Language = site.Language;
        result.TimeZone = site.TimeZone;
        result.CurrencyCode = site.CurrencyCode;
        result.SiteDetailsRead = site.SiteDetailsRead;

        foreach (var api in result.Apis.Where(api => !api.Granted))
        {
            // Ungranted APIs split into unknown ones, shown with their failure reason, and refused
            // ones, shown by name only.
            result.Warnings.Add(site.UnknownApis.ContainsKey((StepRequirement)api.RequirementId)
                ? string.Format(await ResourceAsync("ConnectionTest.Warning.ApiUnknown"), api.Name, api.Reason)
                : string.Format(await ResourceAsync("ConnectionTest.Warning.ApiMissing"), api.Name));
        }

        if (!site.SiteDetailsRead)
        {
            result.Warnings.Add(await ResourceAsync("ConnectionTest.Warning.SiteDetailsMissing"));
        }

        // This warns only on a count of exactly 0. An unread store-page count, which stays null,
        // gives no warning.
        if (site.StorePagesCount == 0)
        {
            result.Warnings.Add(await ResourceAsync("ConnectionTest.Warning.NoStorePages"));
        }

        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        result.NopPrimaryCurrencyCode = primaryCurrency?.CurrencyCode;
        // The site currency is looked up in nopCommerce separately from the mismatch warning, so a
        // missing currency and a different primary currency can both show.
        result.CurrencyExistsInNop = !string.IsNullOrEmpty(site.CurrencyCode) && await _currencyService.GetCurrencyByCodeAsync(site.CurrencyCode) is not null;

        // The comparison ignores case. An unknown site currency raises no warning.
        if (!string.IsNullOrEmpty(site.CurrencyCode)
            && !string.Equals(site.CurrencyCode, result.NopPrimaryCurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            result.Warnings.Add(string.Format(await ResourceAsync("ConnectionTest.Warning.CurrencyMismatch"), site.CurrencyCode, result.NopPrimaryCurrencyCode));
        }

        // Example: maxPages 0 uses 4 pages, so if PageSize were 50 a capped count would warn that
        // only the first 200 items were counted.
        var pages = maxPages > 0 ? maxPages : ConnectionCountPages;
        result.Counts = await GetCountsAsync(settings, site, storeId, pages, cancellationToken);
        if (result.Counts.Any(count => count.AtLeast))
        {
            result.Warnings.Add(string.Format(await ResourceAsync("ConnectionTest.Warning.CountedPagesOnly"), pages * SquarespaceMigrationDefaults.PageSize));
        }

        return result;
    }

    /// <summary>
    /// Get the connection information from the cache, the Squarespace API is rate limited
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public virtual async Task<ConnectionInfoModel> GetCachedConnectionAsync(SquarespaceMigrationSettings settings, int storeId, CancellationToken cancellationToken)
    {
        // The key includes the store ID, so each store keeps its own cached result.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(SquarespaceMigrationDefaults.ConnectionCacheKey, storeId);
        // The cache time is kept to 1 unit so repeated dialog loads reuse one probe run without
        // holding results from the rate-limited API for long.
        cacheKey.CacheTime = 1;

        // The settings and token of the first call decide the cached result. Later calls within
        // the cache time get that result even when their settings differ.
        return await _staticCacheManager.GetAsync(cacheKey, async () => await CheckConnectionAsync(settings, storeId, cancellationToken));
    }

    public virtual async Task ClearConnectionCacheAsync()
    {
        // Removes every cached connection result under the prefix, for all stores, so the next
        // GetCachedConnectionAsync probes the API again.
        await _staticCacheManager.RemoveByPrefixAsync(SquarespaceMigrationDefaults.ConnectionCachePrefix);
    }

    #endregion
}
