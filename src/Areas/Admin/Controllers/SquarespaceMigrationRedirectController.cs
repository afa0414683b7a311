/*
 * Serves the admin pages for a per-store map of old-site paths to new targets: a filterable grid,
 * create, edit and delete forms, cache and target-refresh tools, and a path tester. Every action
 * requires the plugin-management permission and leaves storage, lookup and URL building to
 * MigrationRedirectService. Form actions write user input onto the entity through CopyModel and
 * build display models through PrepareRedirectModelAsync. PrepareListsAsync rebuilds the store and
 * status drop-downs each time a form view is returned. When no store is given,
 * GetDefaultStoreIdAsync picks one, and that store's settings supply the enabled flag and, in the
 * tester, the default status code and query handling.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Admin controller for the redirect map.
/// </summary>
public class SquarespaceMigrationRedirectController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly ISettingService _settingService;
    protected readonly IStoreContext _storeContext;
    protected readonly IStoreService _storeService;
    /// <summary>
    /// Does the work behind every action here: search, insert, update, delete, entity path
    /// resolution, path matching and target URL building.
    /// </summary>
    protected readonly MigrationRedirectService _redirectService;

    #endregion

    #region Ctor

    public SquarespaceMigrationRedirectController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStoreContext storeContext,
        IStoreService storeService,
        MigrationRedirectService redirectService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _storeContext = storeContext;
        _storeService = storeService;
        _redirectService = redirectService;
    }

    #endregion

    #region Utility

    /// <summary>
    /// Uses the store scope chosen in the admin panel when there is one. Otherwise it falls back to
    /// the store with the lowest DisplayOrder, and to 0 when no stores exist. OrderBy is stable, so
    /// stores that share a DisplayOrder keep the order the service returned them in.
    /// </summary>
    protected async Task<int> GetDefaultStoreIdAsync()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        if (storeScope > 0)
            return storeScope;

        return (await _storeService.GetAllStoresAsync())
            .OrderBy(store => store.DisplayOrder)
            .FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// Drop-down options are not posted back with the form, so every path that renders a create or
    /// edit view must call this first. Otherwise the selects render empty.
    /// </summary>
    protected async Task PrepareListsAsync(RedirectModel model)
    {
        model.AvailableStores = (await _storeService.GetAllStoresAsync())
            .Select(store => new SelectListItem(store.Name, store.Id.ToString()))
            .ToList();

        // These are the only three status values CopyModel stores. Any other posted number is
        // saved as 0.
        model.AvailableStatusCodes = new List<SelectListItem>(3)
        {
            new(await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.StatusCode.Disabled"), "0"),
            new(await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.StatusCode.Permanent301"), "301"),
            new(await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.StatusCode.Temporary302"), "302")
        };
    }

    /// <summary>
    /// Takes a store id-to-name map from the caller, so the grid builds it once per page and not
    /// once per row.
    /// </summary>
    protected async Task<RedirectModel> PrepareRedirectModelAsync(MigrationRedirect redirect, IDictionary<int, string> stores)
    {
        // A target is resolved live only when the rule is linked to an entity. If the lookup
        // returns null, CurrentTarget falls back to the stored TargetUrl.
        var currentTarget = redirect.NopEntityId <= 0 || string.IsNullOrEmpty(redirect.NopEntityName)
            ? null
            : await _redirectService.GetEntityPathAsync(redirect.NopEntityName, redirect.NopEntityId);

        return new RedirectModel
        {
            Id = redirect.Id,
            StoreId = redirect.StoreId,
            StoreName = stores.TryGetValue(redirect.StoreId, out var storeName) ? storeName : redirect.StoreId.ToString(),
            SourcePath = redirect.SourcePath,
            TargetUrl = redirect.TargetUrl,
            CurrentTarget = currentTarget ?? redirect.TargetUrl,
            KindId = redirect.KindId,
            Kind = await _localizationService.GetLocalizedEnumAsync(redirect.Kind),
            NopEntityName = redirect.NopEntityName,
            NopEntityId = redirect.NopEntityId,
            FollowEntity = redirect.NopEntityId > 0,
            StatusCode = redirect.StatusCode,
            IsActive = redirect.IsActive,
            HitCount = redirect.HitCount,
            LastHit = redirect.LastHitUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(redirect.LastHitUtc.Value, DateTimeKind.Utc)
                : null,
            RunId = redirect.RunId,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(redirect.CreatedOnUtc, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Copies only the editable fields. Kind, RunId, the counters and the dates stay as they are on
    /// the entity.
    /// </summary>
    protected static void CopyModel(RedirectModel model, MigrationRedirect redirect)
    {
        redirect.StoreId = model.StoreId;
        redirect.SourcePath = model.SourcePath?.Trim();
        // Posting 307, for example, stores 0. The tester treats any stored value other than 301 or
        // 302 as "use the store's default status".
        redirect.StatusCode = model.StatusCode is 301 or 302 ? model.StatusCode : 0;
        redirect.IsActive = model.IsActive;

        // An entity-linked rule always wins. Otherwise, keep the configured URL.
        if (!model.FollowEntity || redirect.NopEntityId == 0)
        {
            redirect.NopEntityName = null;
            redirect.NopEntityId = 0;
            // The trimmed URL is cut to PathMaxLength, so a longer pasted value is saved shortened
            // and no error is raised.
            redirect.TargetUrl = CommonHelper.EnsureMaximumLength(model.TargetUrl?.Trim() ?? string.Empty, SquarespaceMigrationDefaults.PathMaxLength, null);
        }
    }

    #endregion

    #region Map

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");
        var storeId = await GetDefaultStoreIdAsync();
        var settings = await _settingService.LoadSettingAsync<SquarespaceMigrationSettings>(storeId);

        // A run id of 0 or below is treated as "no run filter", the same as RedirectList does.
        var model = new RedirectSearchModel
        {
            RunId = runId.GetValueOrDefault() > 0 ? runId : null,
            RedirectsEnabled = settings.RedirectsEnabled
        };

        model.SetGridPageSize();

        model.AvailableKinds = (await RedirectKind.Manual.ToSelectListAsync(false, null, true))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        // "All" carries the value 0, which RedirectList maps to a null kind filter.
        model.AvailableKinds.Insert(0, new SelectListItem(allText, "0"));
        // Adding "All" first puts it at the top of the store select, and its value 0 means no
        // store filter in the search.
        model.AvailableStores.Add(new SelectListItem(allText, "0"));

        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/RedirectList.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RedirectList(RedirectSearchModel searchModel)
    {
        // Zero or negative store, kind and run ids become null, meaning unfiltered. The grid sends
        // 1-based pages, so page 1 becomes index 0.
        var redirects = await _redirectService.SearchAsync(
            searchModel.StoreId > 0 ? searchModel.StoreId : null,
            searchModel.KindId > 0 ? searchModel.KindId : null,
            searchModel.RunId.GetValueOrDefault() > 0 ? searchModel.RunId : null,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);

        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        var model = await new RedirectListModel().PrepareToGridAsync(
            searchModel,
            redirects,
            () => redirects.SelectAwait(async redirect => await PrepareRedirectModelAsync(redirect, stores)));

        return Json(model);
    }

    #endregion

    #region Create / Edit / Delete

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create()
    {
        var model = new RedirectModel
        {
            StoreId = await GetDefaultStoreIdAsync(),
            IsActive = true,
            KindId = (int)RedirectKind.Manual
        };

        await PrepareListsAsync(model);

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/RedirectCreate.cshtml", model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create(RedirectModel model, bool continueEditing)
    {
        if (ModelState.IsValid)
        {
            // RunId 0 marks the rule as entered by hand and not produced by an import run.
            var redirect = new MigrationRedirect
            {
                Kind = RedirectKind.Manual,
                CreatedOnUtc = DateTime.UtcNow,
                RunId = 0
            };

            // New rules can never be entity-linked, so CopyModel always takes the typed target URL
            // here.
            model.FollowEntity = false;
            CopyModel(model, redirect);

            await _redirectService.InsertAsync(redirect);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.ContentManagement.MigrationRedirect.Added"));

            // The redirect to Edit relies on InsertAsync having filled in the new Id.
            return continueEditing
                ? RedirectToAction(nameof(Edit), new { id = redirect.Id })
                : RedirectToAction(nameof(List));
        }

        await PrepareListsAsync(model);

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/RedirectCreate.cshtml", model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(int id)
    {
        var redirect = await _redirectService.GetByIdAsync(id);
        if (redirect == null)
            return RedirectToAction(nameof(List));

        // Stores are loaded here only to show the store name on the form.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        var model = await PrepareRedirectModelAsync(redirect, stores);

        await PrepareListsAsync(model);

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/RedirectEdit.cshtml", model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(RedirectModel model, bool continueEditing)
    {
        var redirect = await _redirectService.GetByIdAsync(model.Id);
        if (redirect == null)
            return RedirectToAction(nameof(List));

        if (ModelState.IsValid)
        {
            // FollowEntity comes from the posted form. If it is true and the rule already has an
            // entity link, the link is kept and the posted TargetUrl is ignored.
            CopyModel(model, redirect);

            // Any saved edit clears the run id, so the rule no longer appears when the list is
            // filtered by its import run.
            redirect.RunId = 0;

            await _redirectService.UpdateAsync(redirect);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.ContentManagement.MigrationRedirect.Updated"));

            return continueEditing
                ? RedirectToAction(nameof(Edit), new { id = redirect.Id })
                : RedirectToAction(nameof(List));
        }

        // Rebuilt from the stored entity so the read-only values shown after a failed validation
        // match the database and not the posted form.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        var freshModel = await PrepareRedirectModelAsync(redirect, stores);

        // Keep the unsaved input, but refresh the locked display values.
        model.Kind = freshModel.Kind;
        model.CurrentTarget = freshModel.CurrentTarget;
        model.NopEntityName = freshModel.NopEntityName;
        model.NopEntityId = freshModel.NopEntityId;
        model.HitCount = freshModel.HitCount;
        model.LastHit = freshModel.LastHit;
        model.RunId = freshModel.RunId;
        model.CreatedOn = freshModel.CreatedOn;

        await PrepareListsAsync(model);

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/RedirectEdit.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var redirect = await _redirectService.GetByIdAsync(id);
        if (redirect != null)
        {
            // Uses the same batch delete as DeleteSelected, with a one-element array. An unknown
            // id simply returns to the list with no message.
            await _redirectService.DeleteAsync(new[] { redirect.Id });

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.ContentManagement.MigrationRedirect.Deleted"));
        }

        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // An empty or missing selection returns 204 and does not call the service.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        await _redirectService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    #endregion

    #region Tools

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RefreshTargets()
    {
        // Passes null to refresh targets across the whole map. The returned count fills the {0}
        // placeholder of the result message.
        var updated = await _redirectService.RefreshTargetsAsync(null);

        _notificationService.SuccessNotification(string.Format(
            await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.RefreshResult"), updated));

        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearCache()
    {
        // Stored rules are unchanged. Only the service's cache is cleared, so later lookups read
        // fresh data.
        await _redirectService.ClearCacheAsync();

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Configuration.Settings.GeneralCommon.ClearCache.Success"));

        return RedirectToAction(nameof(List));
    }

    /// <summary>
    /// Read-only path tester. Returns what the storefront will do with the path.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Test(string testPath, int storeId)
    {
        if (string.IsNullOrWhiteSpace(testPath))
            return Json(new { found = false, message = await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.Test.Missing") });

        // The store select sends 0 for "none chosen", so the same default store as the list page
        // is used.
        if (storeId == 0)
            storeId = await GetDefaultStoreIdAsync();

        var settings = await _settingService.LoadSettingAsync<SquarespaceMigrationSettings>(storeId);
        var value = testPath.Trim();
        var queryString = QueryString.Empty;

        // The StartsWith check is needed because .NET can parse a rooted path such as "/blog/post"
        // as an absolute file URI. Only real URLs take this branch. A full URL with path
        // /blog/post and query ?x=1 gives value "/blog/post" and queryString "?x=1".
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && !value.StartsWith('/'))
        {
            value = uri.AbsolutePath;
            queryString = new QueryString(uri.Query);
        }
        else if (value.Contains('?'))
        {
            // For "/blog/post?a=1&b=2" this keeps "?a=1&b=2" as the query and "/blog/post" as the
            // path. The query is cut first because the second IndexOf still needs the original
            // value.
            queryString = new QueryString(value[value.IndexOf('?')..]);
            value = value[..value.IndexOf('?')];
        }

        // Mirror the storefront: a localised path is looked up without its prefix.
        var (prefix, sourcePath) = await _redirectService.SplitLanguagePrefixAsync(value, storeId);
        // With no query, Value is null and ParseQuery returns an empty collection, so FindAsync
        // always gets a usable query.
        var query = new QueryCollection(QueryHelpers.ParseQuery(queryString.Value));
        // FindAsync gets the path without its language prefix. The prefix is added back only when
        // the target URL is built.
        var match = await _redirectService.FindAsync(storeId, sourcePath, query);

        if (match == null)
            return Json(new
            {
                found = false,
                message = string.Format(
                    await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.Test.NoMatch"), MigrationRedirectService.NormalizePath(value))
            });

        var target = MigrationRedirectService.BuildTargetUrl(match, prefix, queryString, settings.RedirectPreserveQueryString);
        // A rule's own 301 or 302 wins. Otherwise the store setting decides, where 302 gives 302
        // and any other value, such as 0 or 307, gives 301.
        var statusCode = match.StatusCode is 301 or 302
            ? match.StatusCode
            : settings.RedirectStatusCode == 302 ? 302 : 301;

        // A positive RedirectId means the match came from a stored rule, and its id goes into the
        // message. Otherwise the entity-match text is used.
        var source = match.RedirectId > 0
            ? string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.Test.FromManual"), match.RedirectId)
            : await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.Test.FromEntity");

        var bodyFormat = await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.Test.Result");
        var body = string.Format(bodyFormat, MigrationRedirectService.NormalizePath(value), target, statusCode, source);

        // The match is still reported while redirects are turned off for the store. A note is
        // added to say the storefront will not act on it.
        if (!settings.RedirectsEnabled)
            body += " " + await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Redirects.Test.Disabled");

        // The grid view reads these fields. A miss returns only found and message.
        return Json(new { found = true, target = target, statusCode = statusCode, message = body, redirectId = match.RedirectId });
    }

    #endregion
}
