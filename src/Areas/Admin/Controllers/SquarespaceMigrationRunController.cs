/*
 * Serves the admin dashboard and JSON endpoints that start, watch, pause, resume, cancel, undo,
 * clear and delete Squarespace migration runs; every action needs the manage-plugins permission.
 * Most actions resolve the target store from the active store scope, load that store's settings
 * and check preconditions such as enabled, credentials and no job already running. They then
 * create a run record through MigrationRunService and hand it to MigrationJobRunner, and
 * CreateAndStartAsync deletes the record again if the runner refuses it. Status and View share
 * PrepareProgressModelAsync, which merges the run, its steps, recent logs and top errors into one
 * model.
 */
using System.Globalization;
using System.Net.Mime;
using FluentValidation;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Most actions answer with the small success/message/runId JSON built by JsonResult. Index, View,
/// ClearStore and DownloadSummary instead return a view, a redirect or a file.
/// </summary>
public class SquarespaceMigrationRunController : BaseAdminController
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreContext _storeContext;
    protected readonly IStoreService _storeService;
    protected readonly IWorkContext _workContext;
    /// <summary>
    /// Used two ways: IsRunningAsync asks whether any job is running at all, while IsExecutingAsync
    /// asks whether one given run is really being worked on within the stale window.
    /// </summary>
    protected readonly MigrationJobRunner _jobRunner;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;

    public SquarespaceMigrationRunController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        IStoreService storeService,
        IWorkContext workContext,
        MigrationJobRunner jobRunner,
        MigrationLogService logService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _storeService = storeService;
        _workContext = workContext;
        _jobRunner = jobRunner;
        _logService = logService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
    }

    /// <summary>
    /// Callers pass only the short key, such as "Run.NoSteps", and the plugin's resource prefix is
    /// added here.
    /// </summary>
    protected async Task<string> ResourceAsync(string name)
    {
        return await _localizationService.GetResourceAsync(SquarespaceMigrationDefaults.ResourcePrefix + name);
    }

    protected async Task<string> NotConfiguredMessageAsync(SquarespaceMigrationSettings settings)
    {
        return await _settingsService.GetNotConfiguredMessageAsync(settings);
    }

    /// <summary>
    /// True only in SquarespaceNumber mode with a blank or whitespace prefix. Callers use it to add
    /// a warning to the reply, never to refuse a request.
    /// </summary>
    protected static bool HasEmptyOrderNumberPrefix(SquarespaceMigrationSettings settings)
    {
        return settings.OrderNumberMode == OrderNumberMode.SquarespaceNumber
               && string.IsNullOrWhiteSpace(settings.OrderNumberPrefix);
    }

    // Run dialog dates are picked in the user's time zone; settings store UTC.
    protected async Task ApplyOrderDatesAsync(SquarespaceMigrationSettings settings, StartRunModel model)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        // A missing From or To value leaves the setting as loaded. The method changes the settings
        // object passed in, so the caller decides whether those values go any further.
        if (model.OrdersFromDate.HasValue)
            settings.OrdersFromDateUtc = _dateTimeHelper.ConvertToUtcTime(model.OrdersFromDate.Value, timeZone);

        // The To day is widened to its last tick, so a picked day D becomes D 23:59:59.9999999 in
        // the user's zone before it is converted. Orders placed at any time on that day then fall
        // inside the range.
        if (model.OrdersToDate.HasValue)
            settings.OrdersToDateUtc = _dateTimeHelper.ConvertToUtcTime(
                model.OrdersToDate.Value.Date.AddDays(1).AddTicks(-1), timeZone);
    }

    /// <summary>
    /// The anonymous object serializes as { success, message, runId }. A runId of 0 means the reply
    /// concerns no particular run.
    /// </summary>
    protected IActionResult JsonResult(bool success, string message, int runId = 0)
    {
        return Json(new { success, message, runId });
    }

    /// <summary>
    /// "g" is the short date plus short time pattern of the current culture. A null input gives an
    /// empty string, so the JSON fields are always strings.
    /// </summary>
    protected async Task<string> FormatDateAsync(DateTime? utc)
    {
        return utc.HasValue
            ? (await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc)).ToString("g", CultureInfo.CurrentCulture)
            : string.Empty;
    }

    /// <summary>
    /// The active scope is 0 when the admin is on "all stores". GetTargetStoreIdAsync turns that
    /// scope into the store id the actions work on.
    /// </summary>
    protected async Task<(int ActiveStoreScopeConfiguration, int TargetStoreId)> GetStoresAsync()
    {
        var activeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        return (activeId, await _settingsService.GetTargetStoreIdAsync(activeId));
    }

    protected async Task<RunProgressModel> PrepareProgressModelAsync(MigrationRun run)
    {
        var staleAfter = await GetStaleAfterAsync();
        // Only a Running run can be stale, and only when its heartbeat is too old and the runner
        // also reports that it is not executing it. A slow but live job is therefore not shown as
        // Interrupted. Only the displayed Status text changes; StatusId keeps the stored value.
        var isStale = run.Status == MigrationRunStatus.Running
                      && MigrationRunService.IsStale(run, staleAfter) && !await _jobRunner.IsExecutingAsync(run, staleAfter);
        var isFinal = MigrationRunService.IsFinal(run);
        var store = await _storeService.GetStoreByIdAsync(run.StoreId);
        // The Can* flags drive the page buttons. A stale run counts as resumable and deletable
        // even though it is stored as Running. Undo is offered only for Import runs that are
        // final, Paused or Interrupted.
        var model = new RunProgressModel
        {
            Id = run.Id,
            StatusId = run.StatusId,
            Status = isStale
                ? await _localizationService.GetLocalizedEnumAsync(MigrationRunStatus.Interrupted)
                : await _localizationService.GetLocalizedEnumAsync(run.Status),
            ModeId = run.ModeId,
            Mode = await _localizationService.GetLocalizedEnumAsync(run.Mode),
            SiteUrl = run.SiteUrl,
            StoreName = store?.Name,
            CurrentStep = run.CurrentStepTypeId > 0
                ? await _localizationService.GetLocalizedEnumAsync((MigrationStepType)run.CurrentStepTypeId)
                : string.Empty,
            CreatedOn = await FormatDateAsync(run.CreatedOnUtc),
            StartedOn = await FormatDateAsync(run.StartedOnUtc),
            FinishedOn = await FormatDateAsync(run.FinishedOnUtc),
            LastError = run.LastError,
            IsStale = isStale,
            IsFinal = isFinal,
            PauseRequested = run.PauseRequested,
            CancelRequested = run.CancelRequested,
            CanPause = run.Status == MigrationRunStatus.Running && !isStale && !run.PauseRequested,
            CanResume = isStale || run.Status is MigrationRunStatus.Created or MigrationRunStatus.Paused or MigrationRunStatus.CompletedWithErrors or MigrationRunStatus.Failed or MigrationRunStatus.Interrupted,
            CanCancel = !isFinal && !run.CancelRequested,
            CanUndo = run.Mode == MigrationRunMode.Import && (isFinal || run.Status is MigrationRunStatus.Paused or MigrationRunStatus.Interrupted),
            CanDelete = isFinal || isStale || run.Status is MigrationRunStatus.Created or MigrationRunStatus.Interrupted,
            SummaryJson = run.SummaryJson,
            StagingRows = await _stagingService.CountAsync(run.Id)
        };

        if (run.StartedOnUtc.HasValue)
        {
            // The end point is FinishedOnUtc when set, otherwise now for a Running run, otherwise
            // the last heartbeat or last update. The clock of a paused or stale run therefore
            // stops where the job last reported.
            var end = run.FinishedOnUtc ?? (run.Status == MigrationRunStatus.Running ? DateTime.UtcNow : run.HeartbeatUtc ?? run.UpdatedOnUtc);
            var elapsed = end - run.StartedOnUtc.Value;
            // For example, 26 h 5 min 3 s prints as "1.02:05:03", and anything under a day prints
            // as "hh:mm:ss".
            model.Elapsed = elapsed.TotalDays >= 1 ? elapsed.ToString(@"d\.hh\:mm\:ss") : elapsed.ToString(@"hh\:mm\:ss");
        }

        foreach (var step in await _runService.GetStepsAsync(run.Id))
        {
            var done = step.Status is MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors;
            // Pending steps have no Extracted count yet, so fall back to 0% until work is known.
            var percent = done ? 100 : step.Extracted > 0 ? (int)Math.Min(100L, step.Processed * 100L / step.Extracted) : 0;

            model.Steps.Add(new StepProgressModel
            {
                StepTypeId = step.StepTypeId,
                Name = await _localizationService.GetLocalizedEnumAsync(step.StepType),
                StatusId = step.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(step.Status),
                Expected = step.Expected,
                Extracted = step.Extracted,
                Processed = step.Processed,
                Succeeded = step.Succeeded,
                Updated = step.Updated,
                Skipped = step.Skipped,
                Failed = step.Failed,
                Percent = percent,
                Message = step.Message,
                LastError = step.LastError
            });
        }

        // Only the ten entries returned by GetLastAsync are shown, which keeps each status poll
        // small.
        foreach (var logItem in await _logService.GetLastAsync(run.Id, 10))
        {
            model.LastLogs.Add(new LogLineModel
            {
                Id = logItem.Id,
                CreatedOn = await FormatDateAsync(logItem.CreatedOnUtc),
                LevelId = logItem.LogLevelId,
                Level = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                Message = logItem.Message
            });
        }

        // The top-error query runs only for final runs, so polling an active run never pays for
        // it.
        if (isFinal)
        {
            foreach (var (topMessage, topCount) in await _logService.GetTopErrorsAsync(run.Id, 10))
                model.TopErrors.Add(new TopErrorModel { Message = topMessage, Count = topCount });
        }

        return model;
    }

    protected async Task<TimeSpan> GetStaleAfterAsync()
    {
        // The stale window always comes from the settings loaded for store 0, whichever store the
        // run belongs to.
        var settings = await _settingsService.LoadAsync(0);

        // The value is clamped to 1–60 minutes, so 0 becomes 1 and 90 becomes 60.
        return TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60));
    }

    /// <summary>
    /// Clears a leftover CancelRequested / PauseRequested flag on a run about to
    /// resume - otherwise the job's first Checkpoint would cancel it immediately -
    /// and sets a Running, CompletedWithErrors or Failed status back to Interrupted.
    /// </summary>
    protected async Task PrepareResumeAsync(MigrationRun run)
    {
        run.CancelRequested = false;
        run.PauseRequested = false;
        run.LastError = null;
        run.FinishedOnUtc = null;

        // Completed and Cancelled runs are left as they are here; Resume rejects them before this
        // method is called.
        if (run.Status is MigrationRunStatus.Running or MigrationRunStatus.CompletedWithErrors or MigrationRunStatus.Failed)
            run.Status = MigrationRunStatus.Interrupted;

        // The cleared flags are saved before TryStartAsync, so the job reads the cleaned-up state
        // when it loads the run.
        await _runService.UpdateRunAsync(run);
    }

    /// <summary>
    /// Records the normalized site URL and the current customer's id on the new run. Returns null
    /// when the runner will not take it, and callers report "already running" in that case.
    /// </summary>
    protected async Task<MigrationRun> CreateAndStartAsync(
        int storeId,
        MigrationRunMode mode,
        IEnumerable<MigrationStepType> steps,
        string optionsJson)
    {
        var settings = await _settingsService.LoadAsync(storeId);
        var customer = await _workContext.GetCurrentCustomerAsync();
        var run = await _runService.CreateRunAsync(storeId,
            MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl),
            mode, steps, optionsJson, customer.Id);

        if (await _jobRunner.TryStartAsync(run.Id))
            return run;

        // Lost the race for the single active/stale slot: remove the never-started run.
        await _runService.DeleteRunAsync(run);
        return null;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Index()
    {
        // Settings, connection state and step list all refer to the resolved target store, not
        // directly to the active scope.
        var (activeStoreScopeConfiguration, targetStoreId) = await GetStoresAsync();
        var settings = await _settingsService.LoadAsync(targetStoreId);
        var stores = await _storeService.GetAllStoresAsync();
        var model = new DashboardModel
        {
            ActiveStoreScopeConfiguration = activeStoreScopeConfiguration,
            TargetStoreId = targetStoreId,
            TargetStoreName = stores
                .FirstOrDefault(store => store.Id == targetStoreId)?.Name,
            ChooseStoreWarning = activeStoreScopeConfiguration == 0 && stores.Count > 1,
            Enabled = settings.Enabled,
            IsConfigured = MigrationSettingsService.HasCredentials(settings),
            SiteUrl = MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl),
            OrdersFromDate = settings.OrdersFromDateUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersFromDateUtc.Value, DateTimeKind.Utc)
                : null,
            OrdersToDate = settings.OrdersToDateUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersToDateUtc.Value, DateTimeKind.Utc)
                : null
        };

        model.RunSearch.StoreId = targetStoreId;
        model.RunSearch.SetGridPageSize();

        // The connection check runs only when credentials are present. It uses the cached variant
        // and is tied to the request's abort token. Any exception is shown as ConnectionError, so
        // the page still renders.
        if (model.IsConfigured)
        {
            try
            {
                model.Connection = await _settingsService.GetCachedConnectionAsync(settings, targetStoreId, HttpContext.RequestAborted);
                model.ConnectionError = model.Connection.Success ? null : model.Connection.Error;
            }
            catch (Exception exception)
            {
                model.ConnectionError = exception.Message;
            }
        }

        // When no successful connection exists, satisfied stays null and missing stays empty
        // below. In that case no step is disabled for requirements.
        var satisfied = (model.Connection?.Success ?? false)
            ? model.Connection.SatisfiedRequirementIds.Select(id => (StepRequirement)id).ToHashSet()
            : null;

        foreach (var stepType in MigrationSteps.GetSelectableSteps())
        {
            // Live requirements not satisfied by the (cached) connection check.
            var missing = satisfied != null
                ? MigrationSteps.GetRequirements(stepType).Where(requirement => !satisfied.Contains(requirement)).ToList()
                : [];

            var missingNames = new List<string>();

            foreach (var missingRequirement in missing)
                missingNames.Add(await ResourceAsync($"Requirement.{missingRequirement}"));

            // Counts are matched by step type id. A step with no count gets a null Expected and
            // AtLeast false.
            var count = model.Connection?.Counts.FirstOrDefault(item => item.StepTypeId == (int)stepType);

            // The default selection comes from settings, but a step with a missing live
            // requirement is always unselected and disabled. Its reason lists the localized
            // requirement names joined with commas.
            model.Steps.Add(new StepSelectionModel
            {
                StepTypeId = (int)stepType,
                Name = await _localizationService.GetLocalizedEnumAsync(stepType),
                Description = await ResourceAsync($"StepDescription.{stepType}"),
                Selected = MigrationSteps.IsSelectedBySettings(settings, stepType) && missing.Count == 0,
                Expected = count?.Count,
                AtLeast = count?.AtLeast ?? false,
                Disabled = missing.Count > 0,
                DisabledReason = missing.Count > 0
                    ? string.Format(await ResourceAsync("Run.StepMissingRequirement"), string.Join(", ", missingNames))
                    : null
            });
        }

        var latestRun = await _runService.GetLatestRunAsync(targetStoreId);

        model.LatestRunId = latestRun?.Id ?? 0;
        // True only when the runner reports a job and some Running run belongs to a different
        // store than the one shown.
        model.OtherRunExecuting = await _jobRunner.IsRunningAsync()
            && (await _runService.GetRunsByStatusAsync(MigrationRunStatus.Running)).Any(run => run.StoreId != targetStoreId);

        // A disabled plugin still gets the dashboard, with a warning; Start is the action that
        // refuses disabled settings.
        if (!settings.Enabled)
            _notificationService.WarningNotification(await ResourceAsync("Run.DisabledWarning"));

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/Run/Index.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Preview(StartRunModel model)
    {
        var (_, targetStoreId) = await GetStoresAsync();
        // Preview saves nothing: the dialog dates are applied only to this loaded settings object
        // for the duration of the check.
        var settings = await _settingsService.LoadAsync(targetStoreId);

        if (!MigrationSettingsService.HasCredentials(settings))
            return JsonResult(false, await NotConfiguredMessageAsync(settings));

        await ApplyOrderDatesAsync(settings, model);

        try
        {
            // Live connection check, not the cached one: preview counts are always live.
            var connection = await _settingsService.CheckConnectionAsync(
                settings, targetStoreId, HttpContext.RequestAborted, SquarespaceMigrationDefaults.PreviewMaxPages);

            if (!connection.Success)
                return JsonResult(false, connection.Error);

            // Counts whose StepTypeId is 0 or negative are dropped, so only step-level numbers
            // reach the dialog.
            var counts = connection.Counts
                .Where(count => count.StepTypeId > 0)
                .Select(count => new { stepTypeId = count.StepTypeId, count = count.Count, atLeast = count.AtLeast, error = count.Error });

            return Json(new
            {
                success = true,
                counts,
                warning = HasEmptyOrderNumberPrefix(settings) ? await ResourceAsync("Run.EmptyOrderNumberPrefixWarning") : null
            });
        }
        catch (Exception exception)
        {
            // Any exception during the check is returned to the dialog as a failed reply carrying
            // its message.
            return JsonResult(false, exception.Message);
        }
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Start(StartRunModel model)
    {
        var (activeId, targetStoreId) = await GetStoresAsync();

        // With several stores and the "all stores" scope there is no single store to import into,
        // so the request is refused.
        if (activeId == 0 && (await _storeService.GetAllStoresAsync()).Count > 1)
            return JsonResult(false, await ResourceAsync("Run.ChooseStoreMultiStore"));

        var settings = await _settingsService.LoadAsync(targetStoreId);

        if (!settings.Enabled)
            return JsonResult(false, await ResourceAsync("Run.Disabled"));

        if (!MigrationSettingsService.HasCredentials(settings))
            return JsonResult(false, await NotConfiguredMessageAsync(settings));

        var selectable = MigrationSteps.GetSelectableSteps();
        // A null list counts as empty. Duplicates are removed and ids outside the selectable steps
        // are dropped without error, so posting one id twice plus an unknown id gives a single
        // step.
        var selected = (model.Steps ?? [])
            .Select(id => (MigrationStepType)id)
            .Distinct()
            .Where(selectable.Contains)
            .ToList();

        if (!selected.Any())
            return JsonResult(false, await ResourceAsync("Run.NoSteps"));

        // This early check avoids creating a run record in the common case. A job that starts
        // between this check and CreateAndStartAsync is still handled there.
        if (await _jobRunner.IsRunningAsync())
            return JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));

        // Date boundaries are run metadata (the dialog date pickers), not a
        // settings write: apply onto the in-memory settings only - the run's
        // OptionsJson snapshots the UTC values.
        await ApplyOrderDatesAsync(settings, model);

        // DryRun chooses Preview mode; otherwise the run imports. The options JSON snapshots the
        // settings, including the dialog dates applied above.
        var run = await CreateAndStartAsync(targetStoreId,
            model.DryRun ? MigrationRunMode.Preview : MigrationRunMode.Import,
            selected,
            MigrationSettingsService.ToOptionsJson(settings));

        if (run == null)
            return JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));

        var message = string.Format(await ResourceAsync("Run.Started"), run.Id);

        // The prefix warning is added only when the Orders step is selected, because only that
        // step uses the prefix.
        if (selected.Contains(MigrationStepType.Orders) && HasEmptyOrderNumberPrefix(settings))
            message += " " + await ResourceAsync("Run.EmptyOrderNumberPrefixWarning");

        return JsonResult(true, message, run.Id);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Status(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // A missing run answers with a notFound flag rather than an error status, so the polling
        // client can tell it apart and stop.
        if (run == null)
            return Json(new { notFound = true });

        return Json(await PrepareProgressModelAsync(run));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Pause(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Only the stored status is checked, so a stale run still marked Running passes this
        // check.
        if (run == null || run.Status != MigrationRunStatus.Running)
            return JsonResult(false, await ResourceAsync("Run.Pause.NotRunning"));

        // Only the request flag is set. The running job is expected to see it and pause itself,
        // and the reply reports that the pause was requested.
        await _runService.SetRequestsAsync(run.Id, pause: true);

        return JsonResult(true, await ResourceAsync("Run.Progress.PauseRequested"), run.Id);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Resume(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);
        // Completed and Cancelled runs are the only statuses refused by name; any other status,
        // including a stale Running one, may be resumed.
        if (run == null || run.Status is MigrationRunStatus.Completed or MigrationRunStatus.Cancelled)
            return JsonResult(false, await ResourceAsync("Run.Resume.NotPossible"));

        // Any running job blocks a resume, so this endpoint cannot restart a Running run that is
        // still being executed.
        if (await _jobRunner.IsRunningAsync())
            return JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));

        await PrepareResumeAsync(run);

        // If TryStartAsync refuses, the run keeps the cleared flags and the Interrupted status
        // written by PrepareResumeAsync.
        return await _jobRunner.TryStartAsync(run.Id)
            ? JsonResult(true, string.Format(await ResourceAsync("Resume.Started"), run.Id), run.Id)
            : JsonResult(false, await ResourceAsync("Run.AlreadyRunning"), run.Id);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Cancel(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        if (run == null || MigrationRunService.IsFinal(run))
            return JsonResult(false, await ResourceAsync("Run.Cancel.NotFinal"));

        // The same stale window as the progress model is used to decide whether the run is still
        // executing.
        var staleAfter = await GetStaleAfterAsync();

        // An executing run is finished as Cancelled by its own checkpoint. A run
        // not executing anywhere is finished right away - otherwise it would
        // stay CancelRequested and non-final forever.
        if (await _jobRunner.IsExecutingAsync(run, staleAfter))
        {
            await _runService.SetRequestsAsync(run.Id, cancel: true);
            // The flag is written before CancelAsync is called on the runner. A checkpoint that
            // reads the run after that point sees the cancel request.
            await _jobRunner.CancelAsync(run, staleAfter);
        }
        else
        {
            await _runService.MarkCancelledAsync(run.Id);
        }

        return JsonResult(true, await ResourceAsync("Run.Cancel.Requested"), run.Id);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RunList(RunSearchModel searchModel)
    {
        // A StoreId of 0 or less lists runs of all stores. The grid's 1-based page number is
        // turned into the 0-based index the service takes.
        var runs = await _runService.SearchRunsAsync(
            searchModel.StoreId > 0 ? searchModel.StoreId : null,
            searchModel.Page - 1,
            searchModel.PageSize);

        // Store names are loaded once into a dictionary, and runs of a store that no longer exists
        // get a null StoreName.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        var model = await new RunListModel().PrepareToGridAsync(searchModel, runs, () =>
            runs.SelectAwait(async run =>
            {
                var steps = await _runService.GetStepsAsync(run.Id);
                // The Site step is left out. Each other step prints as its name, then succeeded
                // plus updated over extracted, then " fN" when N items failed. For example, 38
                // succeeded, 2 updated, 42 extracted and 2 failed prints "… 40/42 f2".
                var stepsSummary = string.Join(", ", (await steps
                    .Where(step => step.StepType != MigrationStepType.Site)
                    .SelectAwait(async step => $"{await _localizationService.GetLocalizedEnumAsync(step.StepType)} {step.Succeeded + step.Updated}/{step.Extracted}{(step.Failed > 0 ? $" f{step.Failed}" : string.Empty)}")
                    .ToListAsync()));

                // The grid's CanUndo and CanDelete use finality only, without the stale, Paused
                // and Interrupted cases the progress model allows.
                var isFinal = MigrationRunService.IsFinal(run);

                return new RunModel
                {
                    Id = run.Id,
                    ModeId = run.ModeId,
                    Mode = await _localizationService.GetLocalizedEnumAsync(run.Mode),
                    StatusId = run.StatusId,
                    Status = await _localizationService.GetLocalizedEnumAsync(run.Status),
                    StoreName = stores.GetValueOrDefault(run.StoreId),
                    SiteUrl = run.SiteUrl,
                    CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(run.CreatedOnUtc, DateTimeKind.Utc),
                    StartedOn = run.StartedOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(run.StartedOnUtc.Value, DateTimeKind.Utc)
                        : null,
                    FinishedOn = run.FinishedOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(run.FinishedOnUtc.Value, DateTimeKind.Utc)
                        : null,
                    StepsSummary = stepsSummary,
                    MachineName = run.MachineName,
                    CanUndo = run.Mode == MigrationRunMode.Import && isFinal,
                    CanDelete = isFinal
                };
            }));

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> View(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);
        // An unknown id sends the admin back to the dashboard instead of showing an empty page.
        if (run == null)
            return RedirectToAction("Index");

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/Run/View.cshtml",
            await PrepareProgressModelAsync(run));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Undo(int id, bool hardDelete = false)
    {
        var run = await _runService.GetRunByIdAsync(id);
        // Only Import runs that are not marked Running can be undone.
        if (run == null || run.Mode != MigrationRunMode.Import || run.Status == MigrationRunStatus.Running)
            return JsonResult(false, await ResourceAsync("Run.Undo.NotPossible"));

        if (await _jobRunner.IsRunningAsync())
            return JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));

        // The undo options are built from the run's store settings as they are now, not from the
        // options the original run was started with. The undo parameters are then added to that
        // JSON.
        var options = Newtonsoft.Json.Linq.JObject.Parse(
            MigrationSettingsService.ToOptionsJson(await _settingsService.LoadAsync(run.StoreId)));

        // undoRunId tells the Undo step which run to reverse, and hardDelete is passed through
        // from the request.
        options["undoRunId"] = run.Id;
        options["hardDelete"] = hardDelete;

        var undoRun = await CreateAndStartAsync(run.StoreId,
            MigrationRunMode.Undo,
            new[] { MigrationStepType.Undo },
            options.ToString());

        return undoRun != null
            ? JsonResult(true, string.Format(await ResourceAsync("Run.Undo.Started"), run.Id, undoRun.Id), undoRun.Id)
            : JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UndoAll(bool hardDelete = false)
    {
        var (activeId, targetStoreId) = await GetStoresAsync();

        // Same multi-store guard as Start, since undoing everything needs one concrete store.
        if (activeId == 0 && (await _storeService.GetAllStoresAsync()).Count > 1)
            return JsonResult(false, await ResourceAsync("Run.ChooseStoreMultiStore"));

        if (await _jobRunner.IsRunningAsync())
            return JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));

        var options = Newtonsoft.Json.Linq.JObject.Parse(
            MigrationSettingsService.ToOptionsJson(await _settingsService.LoadAsync(targetStoreId)));

        // 0 is the value this action sends where Undo sends a single run's id.
        options["undoRunId"] = 0;
        options["hardDelete"] = hardDelete;

        var undoRun = await CreateAndStartAsync(targetStoreId,
            MigrationRunMode.Undo,
            new[] { MigrationStepType.Undo },
            options.ToString());

        return undoRun != null
            ? JsonResult(true, string.Format(await ResourceAsync("Run.UndoAll.Started"), undoRun.Id), undoRun.Id)
            : JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearStore()
    {
        var (activeId, targetStoreId) = await GetStoresAsync();

        // ClearStore reports through notifications and redirects rather than JSON, so every
        // refusal path ends back on the dashboard.
        if (activeId == 0 && (await _storeService.GetAllStoresAsync()).Count > 1)
        {
            _notificationService.ErrorNotification(await ResourceAsync("Run.ChooseStoreMultiStore"));

            return RedirectToAction("Index", "SquarespaceMigrationRun", new { area = AreaNames.ADMIN });
        }

        if (await _jobRunner.IsRunningAsync())
        {
            _notificationService.ErrorNotification(await ResourceAsync("Run.AlreadyRunning"));

            return RedirectToAction("Index", "SquarespaceMigrationRun", new { area = AreaNames.ADMIN });
        }

        // A Clear run contains the single Clear step and gets the target store's current settings
        // as its options.
        var run = await CreateAndStartAsync(targetStoreId,
            MigrationRunMode.Clear,
            new[] { MigrationStepType.Clear },
            MigrationSettingsService.ToOptionsJson(await _settingsService.LoadAsync(targetStoreId)));

        if (run == null)
        {
            _notificationService.ErrorNotification(await ResourceAsync("Run.AlreadyRunning"));

            return RedirectToAction("Index", "SquarespaceMigrationRun", new { area = AreaNames.ADMIN });
        }

        _notificationService.SuccessNotification(string.Format(await ResourceAsync("Run.ClearStore.Started"), run.Id));

        return RedirectToAction("Index");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        if (run == null)
            return JsonResult(false, await ResourceAsync("Run.Delete.Missing"));

        // A Running run is refused only while a job is actually executing it, so a stale run can
        // be deleted.
        if (run.Status == MigrationRunStatus.Running
            && await _jobRunner.IsExecutingAsync(run, await GetStaleAfterAsync()))
            return JsonResult(false, await ResourceAsync("Run.Delete.OwnedByJob"));

        // Staging rows and log lines are deleted before the run record, so none of them are left
        // pointing at a run that no longer exists.
        await _stagingService.DeleteByRunAsync(run.Id);
        await _logService.DeleteByRunAsync(run.Id);
        await _runService.DeleteRunAsync(run);

        return JsonResult(true, await ResourceAsync("Run.Deleted"));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteStaging(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Staging rows of an active run are left alone; only final runs can have them removed.
        if (run == null || !MigrationRunService.IsFinal(run))
            return JsonResult(false, await ResourceAsync("Run.DeleteStaging.NotFinal"));

        // The number of deleted staging rows is formatted into the success message.
        var deleted = await _stagingService.DeleteByRunAsync(run.Id);

        return JsonResult(true, string.Format(await ResourceAsync("Run.StagingDeleted"), deleted));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DownloadSummary(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // With no summary yet, the request redirects to the dashboard instead of returning an
        // empty file.
        if (run == null || string.IsNullOrEmpty(run.SummaryJson))
            return RedirectToAction("Index");

        // The stored summary JSON is sent as UTF-8 bytes with the JSON media type, and the file
        // name carries the run id.
        return File(System.Text.Encoding.UTF8.GetBytes(run.SummaryJson),
            MediaTypeNames.Application.Json,
            $"squarespace-migration-run-{run.Id}.json");
    }
}
