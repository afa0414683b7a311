/*
 * Serves the admin pages for browsing and pruning migration log entries. List renders a search
 * page whose three filter dropdowns come from enums, each headed by an "All" item with value 0.
 * The grid posts those filters to LogList, which turns 0 and empty values into null before
 * querying MigrationLogService. It then maps each row through PrepareLogModelAsync without
 * details, while View reuses the same mapper with details. Delete, DeleteSelected and ClearAll
 * remove one entry, a chosen set or every entry, and every public action requires the
 * manage-plugins permission.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;

using Nop.Services;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Controllers;

public class SquarespaceMigrationLogController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly MigrationLogService _logService;

    #endregion

    #region Ctor

    public SquarespaceMigrationLogController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        MigrationLogService logService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _logService = logService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Sets the grid page size and fills the step, level and entity dropdowns. Passing false to
    /// ToSelectListAsync leaves the given enum value unselected, so that value only picks the enum
    /// type. The items are re-created as plain SelectListItem instances that carry only Text and
    /// Value. The inserted "0" entry is the value LogList reads as no filter.
    /// </summary>
    protected async Task PrepareSearchModelAsync(LogSearchModel searchModel)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");

        searchModel.SetGridPageSize();

        searchModel.AvailableStepTypes = (await MigrationStepType.Site.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableStepTypes.Insert(0, new SelectListItem(allText, "0"));

        searchModel.AvailableLogLevels = (await MigrationLogLevel.Info.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableLogLevels.Insert(0, new SelectListItem(allText, "0"));

        searchModel.AvailableEntityTypes = (await SquarespaceEntityType.Product.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableEntityTypes.Insert(0, new SelectListItem(allText, "0"));
    }

    /// <summary>
    /// Maps a stored entry to a row model. Step and entity type names are localized only when their
    /// id is above 0, so an id of 0 yields an empty string; the log level is always localized.
    /// Details are copied only when withDetails is true, so grid rows carry null Details. CreatedOn
    /// is converted from UTC to the current user's time.
    /// </summary>
    protected async Task<LogModel> PrepareLogModelAsync(MigrationLog logItem, bool withDetails)
    {
        var model = new LogModel
        {
            Id = logItem.Id,
            RunId = logItem.RunId,
            StepTypeId = logItem.StepTypeId,
            StepType = logItem.StepTypeId > 0
                ? await _localizationService.GetLocalizedEnumAsync(logItem.StepType) : string.Empty,
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            EntityTypeId = logItem.EntityTypeId,
            EntityType = logItem.EntityTypeId > 0
                ? await _localizationService.GetLocalizedEnumAsync(logItem.EntityType) : string.Empty,
            SourceKey = logItem.SourceKey,
            NopEntityId = logItem.NopEntityId,
            Message = logItem.Message,
            Details = withDetails ? logItem.Details : null,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
        };

        return model;
    }

    #endregion

    #region Methods (list)

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        // A run id of 0 or less counts as absent, so "?runId=0" gives null and the page opens
        // unfiltered by run.
        var searchModel = new LogSearchModel { RunId = (runId ?? 0) > 0 ? runId : null };

        await PrepareSearchModelAsync(searchModel);

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/Log/List.cshtml", searchModel);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LogList(LogSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        var createdFromUtc = searchModel.CreatedFrom == null ? null : (DateTime?)_dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone);
        // CreatedTo is a date in the user's zone, converted to UTC and then pushed one day later.
        // For example, a CreatedTo of the 5th becomes the start of the 6th, so entries later on
        // the 5th still fall below the bound.
        var createdToUtc = searchModel.CreatedTo == null ? null : (DateTime?)_dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1);

        // The grid's Page is 1-based while the service takes a 0-based index, so page 1 becomes
        // index 0. Each id filter of 0, the "All" item, is sent as null, meaning no filter.
        var logItems = await _logService.SearchAsync(
            createdFromUtc: createdFromUtc,
            createdToUtc: createdToUtc,
            runId: (searchModel.RunId ?? 0) > 0 ? searchModel.RunId : null,
            stepTypeId: searchModel.StepTypeId > 0 ? searchModel.StepTypeId : null,
            logLevelId: searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
            entityTypeId: searchModel.EntityTypeId > 0 ? searchModel.EntityTypeId : null,
            searchText: searchModel.SearchText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // The paged list supplies the totals, and the delegate maps only the rows of this page,
        // without details.
        var model = await new LogListModel().PrepareToGridAsync(searchModel, logItems, () =>
        {
            return logItems.SelectAwait(async logItem => await PrepareLogModelAsync(logItem, false));
        });

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> View(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);
        // An unknown id sends the user back to the list instead of showing an empty page.
        if (logItem is null)
            return RedirectToAction(nameof(List));

        var model = await PrepareLogModelAsync(logItem, true);

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/Log/View.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);
        // An unknown id deletes nothing and shows no notification, but still redirects to the
        // list.
        if (logItem is not null)
        {
            await _logService.DeleteAsync(logItem);

            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.SquarespaceMigrationToolkit.Log.Deleted"));
        }

        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns 204 without calling the service.
        if (selectedIds?.Any() != true)
            return NoContent();

        await _logService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearAll()
    {
        // Removes every stored entry regardless of the current filters.
        await _logService.ClearAsync();

        return Json(new { Result = true });
    }

    #endregion
}
