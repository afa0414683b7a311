/*
 * Runs one stored migration run by id. Undo and clear runs are handed to their services. Every
 * other mode walks an ordered list of steps, giving each one to the IEntityMigrator for its step
 * type, which extracts source records into staging, loads them and then post-processes them. The
 * engine keeps each step's status and counters on its stored row. A single MigrationContext
 * carries the run, settings, token, target store, languages, currency, current step and a Bag to
 * the migrators. Pause, user cancel, host shutdown and other failures each end the run in a
 * different status, and when the try block is reached, the finally block writes the run back, with
 * a JSON summary unless it is still Running.
 */
using Microsoft.Extensions.Hosting;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Stores;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

/// <summary>
/// Represents the migration engine
/// </summary>
public class MigrationEngine
{
    #region Fields

    /// <summary>
    /// A failure in one of these steps is rethrown out of the step loop and fails the whole run. A
    /// failure in any other step is recorded, the loop goes on, and the run ends as
    /// CompletedWithErrors.
    /// </summary>
    protected static readonly HashSet<MigrationStepType> _criticalSteps =
    [
        MigrationStepType.Site,
        MigrationStepType.Categories,
        MigrationStepType.Products,
        MigrationStepType.Customers,
        MigrationStepType.Orders
    ];

    protected readonly CurrencySettings _currencySettings;
    protected readonly IHostApplicationLifetime _applicationLifetime;
    protected readonly ICurrencyService _currencyService;
    protected readonly ILanguageService _languageService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IStoreService _storeService;
    /// <summary>
    /// Looked up by StepType in GetMigrator. Only the first migrator that matches a step type is
    /// ever used.
    /// </summary>
    protected readonly IEnumerable<IEntityMigrator> _migrators;
    protected readonly MigrationClearService _clearService;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRedirectService _redirectService;
    /// <summary>
    /// Stores the run and step rows and reads back cancel and pause requests made by others while
    /// the run is going.
    /// </summary>
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;
    protected readonly MigrationUndoService _undoService;

    #endregion

    #region Ctor

    public MigrationEngine(CurrencySettings currencySettings,
        IHostApplicationLifetime applicationLifetime,
        ICurrencyService currencyService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IStoreService storeService,
        IEnumerable<IEntityMigrator> migrators,
        MigrationClearService clearService,
        MigrationLogService logService,
        MigrationRedirectService redirectService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService,
        MigrationUndoService undoService)
    {
        _currencySettings = currencySettings;
        _applicationLifetime = applicationLifetime;
        _currencyService = currencyService;
        _languageService = languageService;
        _localizationService = localizationService;
        _storeService = storeService;
        _migrators = migrators;
        _clearService = clearService;
        _logService = logService;
        _redirectService = redirectService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
        _undoService = undoService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Each entry is tagged with the run id and the current step type. The step type is null until
    /// RunStepAsync has set context.Step.
    /// </summary>
    protected Task LogAsync(MigrationContext context, MigrationLogLevel level, string message, string details = null)
    {
        return _logService.LogAsync(context.Settings, context.Run.Id, context.Step?.StepType,
            level, message, details);
    }

    protected async Task SaveRunAsync(MigrationRun run)
    {
        //keep requests that were made after the run was started
        (run.CancelRequested, run.PauseRequested) = await _runService.GetRequestsAsync(run.Id);
        // Refreshed on every save so the stored run shows that its worker is still alive.
        run.HeartbeatUtc = DateTime.UtcNow;
        await _runService.UpdateRunAsync(run);
    }

    /// <summary>
    /// Builds the step sequence: Site first, then every type that HasStep selects for the run, in
    /// ascending enum value. Undo and Clear are run modes, not steps, so they are left out.
    /// Example: if only the types with values 3 and 1 are selected, the order is Site, then 1, then
    /// 3.
    /// </summary>
    protected static IList<MigrationStepType> GetStepOrder(MigrationRun run)
    {
        var order = Enum.GetValues<MigrationStepType>()
            .Where(type => type != MigrationStepType.Site && type is not (MigrationStepType.Undo or MigrationStepType.Clear) && MigrationRunService.HasStep(run, type))
            .OrderBy(type => (int)type)
            .ToList();

        // Site is added whether HasStep selects it or not. RunStepAsync checks other steps'
        // requirements against context.Site, and RunAsync fills the Expected counts right after
        // Site, so Site has to come first.
        order.Insert(0, MigrationStepType.Site);

        return order;
    }

    protected async Task PrepareContextAsync(MigrationContext context)
    {
        // Falls back to the store with the lowest DisplayOrder when the run's store id is not
        // found. TargetStore stays null only if there are no stores at all.
        context.TargetStore = (await _storeService.GetStoreByIdAsync(context.Run.StoreId))
            ?? (await _storeService.GetAllStoresAsync()).OrderBy(store => store.DisplayOrder).FirstOrDefault();
        context.Languages = await _languageService.GetAllLanguagesAsync(showHidden: true);
        // Default language is tried in order: the store's default language, then the first
        // published one, then the first of any kind. It is null when there are no languages.
        context.DefaultLanguage = context.Languages
            .FirstOrDefault(language => language.Id == context.TargetStore?.DefaultLanguageId)
            ?? context.Languages.FirstOrDefault(language => language.Published) ?? context.Languages.FirstOrDefault();
        context.PrimaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    }

    protected IEntityMigrator GetMigrator(MigrationStepType stepType)
    {
        // A missing migrator inside the step loop becomes an ordinary step failure, so it aborts
        // the run only for a critical step.
        return _migrators.FirstOrDefault(migrator => migrator.StepType == stepType)
            ?? throw new InvalidOperationException($"Missing migrator for step {stepType}");
    }

    /// <summary>
    /// Called only on resume, before the step rows are loaded. It reopens steps that ended
    /// CompletedWithErrors, Failed or Cancelled. Steps in any other status keep their state, so
    /// RunStepAsync either returns early or carries on from where they stopped.
    /// </summary>
    protected virtual async Task PrepareResumeAsync(MigrationContext context)
    {
        foreach (var step in await _runService.GetStepsAsync(context.Run.Id))
        {
            if (step.Status is MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Failed or MigrationStepStatus.Cancelled)
            {
                //the staged records may be gone in the meantime
                var rowsDeleted = step.Extracted > 0
                    && await _stagingService.CountAsync(context.Run.Id, step.StepType, null) == 0;

                if (rowsDeleted)
                {
                    await LogAsync(context, MigrationLogLevel.Warning,
                        $"The staged records of '{step.StepType}' are no longer available; the step is extracted again");

                    step.Processed = 0;
                    step.Succeeded = 0;
                    step.Updated = 0;
                    step.Skipped = 0;
                    step.Failed = 0;
                }

                // A step is restarted if its staged rows are gone, or if it is not
                // CompletedWithErrors and has processed nothing yet.
                if (rowsDeleted || (step.Status != MigrationStepStatus.CompletedWithErrors && step.Processed == 0))
                {
                    //nothing usable is staged - start the step from the beginning
                    await _stagingService.DeleteStepAsync(context.Run.Id, step.StepType);
                    // Pending with a null cursor makes RunStepAsync call ExtractAsync again from
                    // the start.
                    step.Status = MigrationStepStatus.Pending;
                    step.Extracted = 0;
                    step.ExtractCursor = null;
                    step.LastStagingId = 0;
                }
                else
                {
                    //reprocess the failed records only
                    var reset = await _stagingService.ResetFailedAsync(context.Run.Id, step.StepType);
                    // Example: Failed 5, Processed 20 and 5 rows reset gives Failed 0 and
                    // Processed 15. Math.Max keeps a larger reset count from pushing either
                    // counter below zero.
                    step.Failed = Math.Max(0, step.Failed - reset);
                    step.Processed = Math.Max(0, step.Processed - reset);
                    // A zero LastStagingId and the Loading status make RunStepAsync skip
                    // extraction and load again from the first staged row.
                    step.LastStagingId = 0;
                    step.Status = MigrationStepStatus.Loading;
                }

                // Cleared in both branches so the old error and end time do not show on the
                // reopened step.
                step.LastError = null;
                step.FinishedOnUtc = null;

                await _runService.UpdateStepAsync(step);
            }
        }
    }

    /// <summary>
    /// Logs the staged rows of a dry-run step, one log entry per entity type. At most DryRunSamples
    /// * 10 rows are fetched for the whole step, so a common entity type can leave fewer samples
    /// for the others.
    /// </summary>
    protected async Task LogSamplesAsync(MigrationContext context)
    {
        var samples = await _stagingService.GetSamplesAsync(context.Run.Id, context.Step.StepType, null,
            SquarespaceMigrationDefaults.DryRunSamples * 10);

        var options = new JsonSerializerOptions { WriteIndented = true };

        foreach (var group in samples.GroupBy(row => row.EntityType))
        {
            var array = new JsonArray();

            foreach (var row in group.Take(SquarespaceMigrationDefaults.DryRunSamples))
            {
                try
                {
                    // Rows whose Json does not parse are still shown, added as a plain string.
                    array.Add(JsonNode.Parse(row.Json));
                }
                catch (System.Text.Json.JsonException)
                {
                    array.Add(row.Json);
                }

                // Once a further sample would push the indented output past MaxLoggedBodyLength,
                // that sample is dropped and the group stops. The first sample is always kept,
                // even if it alone is too long.
                if (array.Count > 1 && array.ToJsonString(options).Length > SquarespaceMigrationDefaults.MaxLoggedBodyLength)
                {
                    array.RemoveAt(array.Count - 1);

                    break;
                }
            }

            // The total comes from a count of the staged rows for this entity type, not from the
            // fetched samples, so it can be larger than the number shown.
            var total = await _stagingService.CountAsync(context.Run.Id, context.Step.StepType, new[] { group.Key });

            await LogAsync(context, MigrationLogLevel.Info,
                $"Dry run: {total} records of '{group.Key}' staged, {array.Count} of them shown as samples",
                array.ToJsonString(options));
        }
    }

    /// <summary>
    /// Moves one step through extract, load and post-load. Each phase depends on the status the
    /// previous phase or an earlier run left behind. Exceptions from the migrator propagate to the
    /// step loop in RunAsync.
    /// </summary>
    protected async Task RunStepAsync(MigrationContext context, MigrationStep step)
    {
        // Set before any early return: LogAsync, the cancel handler and the failure handler in
        // RunAsync all read context.Step.
        context.Step = step;
        context.Run.CurrentStepTypeId = step.StepTypeId;

        await SaveRunAsync(context.Run);

        //already finished in an earlier run
        if (step.Status is MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors
            or MigrationStepStatus.Skipped or MigrationStepStatus.Cancelled)
        {
            return;
        }

        var migrator = GetMigrator(step.StepType);

        if (context.Site != null && step.StepType != MigrationStepType.Site)
        {
            // Unmet requirements of the source site skip the step rather than fail it, so they do
            // not make the run CompletedWithErrors.
            var missing = migrator.RequiredRequirements
                .Where(requirement => !context.Site.Satisfies(requirement)).ToList();

            if (missing.Any())
            {
                step.Status = MigrationStepStatus.Skipped;
                step.Message = await DescribeMissingAsync(missing);
                step.FinishedOnUtc = DateTime.UtcNow;

                await _runService.UpdateStepAsync(step);
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"{step.StepType} skipped: {step.Message}");

                return;
            }
        }

        // ??= keeps the first start time when a step is resumed.
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.LastError = null;

        await _runService.UpdateStepAsync(step);

        // Extracting is included so an extraction that was interrupted is picked up again.
        if (step.Status is MigrationStepStatus.Pending or MigrationStepStatus.Extracting)
        {
            await migrator.ExtractAsync(context);
        }

        //a dry run goes no further - the first records show what would be imported
        if (context.IsDryRun && step.StepType != MigrationStepType.Site)
        {
            await LogSamplesAsync(context);

            step.Status = MigrationStepStatus.Completed;
            step.Message = $"Dry run: {step.Extracted} records staged; nothing imported.";
            step.FinishedOnUtc = DateTime.UtcNow;

            await _runService.UpdateStepAsync(step);

            return;
        }

        // Loading runs only if the step is now Extracted or Loading. If the migrator leaves any
        // other status, loading is skipped.
        if (step.Status is MigrationStepStatus.Extracted or MigrationStepStatus.Loading)
        {
            await migrator.LoadAsync(context);
        }

        // Runs whether or not loading happened in this call.
        await migrator.PostLoadAsync(context);

        if (step.Status is not (MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Skipped))
        {
            // A final status set by the migrator is kept. Otherwise it comes from the failure
            // count: Failed 0 gives Completed, Failed 3 gives CompletedWithErrors.
            step.Status = step.Failed > 0 ? MigrationStepStatus.CompletedWithErrors : MigrationStepStatus.Completed;
        }

        step.FinishedOnUtc = DateTime.UtcNow;
        await _runService.UpdateStepAsync(step);

        if (step.StepType != MigrationStepType.Site && step.Status != MigrationStepStatus.Skipped)
        {
            // The level is Warning when any record failed, otherwise Info.
            await LogAsync(context, step.Failed > 0 ? MigrationLogLevel.Warning : MigrationLogLevel.Info,
                $"{step.StepType}: {step.Extracted} extracted, {step.Succeeded} imported, {step.Updated} updated, {step.Skipped} skipped, {step.Failed} failed");
        }
    }

    /// <summary>
    /// Looks up one localized name per requirement under the key prefix + "Requirement." + the enum
    /// name. The names are joined with ", " into the first placeholder of the skip message.
    /// Example: two requirements give "nameA, nameB" in the message.
    /// </summary>
    protected async Task<string> DescribeMissingAsync(IEnumerable<StepRequirement> missing)
    {
        var names = new List<string>();

        foreach (var requirement in missing)
        {
            names.Add(await _localizationService.GetResourceAsync(
                $"{SquarespaceMigrationDefaults.ResourcePrefix}Requirement.{requirement}"));
        }

        return string.Format(await _localizationService.GetResourceAsync(SquarespaceMigrationDefaults.ResourcePrefix + "Skip.MissingRequirement"),
            string.Join(", ", names));
    }

    /// <summary>
    /// Builds the indented JSON that is stored as the run's summary. Step rows are read back from
    /// storage, so steps finished in earlier attempts are included.
    /// </summary>
    protected async Task<string> BuildSummaryAsync(MigrationContext context)
    {
        var steps = new JsonArray();

        foreach (var step in await _runService.GetStepsAsync(context.Run.Id))
        {
            steps.Add(new JsonObject
            {
                ["stepType"] = step.StepType.ToString(),
                ["status"] = step.Status.ToString(),
                ["expected"] = step.Expected,
                ["extracted"] = step.Extracted,
                ["processed"] = step.Processed,
                ["succeeded"] = step.Succeeded,
                ["updated"] = step.Updated,
                ["skipped"] = step.Skipped,
                ["failed"] = step.Failed,
                ["message"] = step.Message,
                ["lastError"] = step.LastError
            });
        }

        var errors = new JsonArray();

        // Only the ten most frequent error messages of the run are included, each with its count.
        foreach (var (message, count) in await _logService.GetTopErrorsAsync(context.Run.Id, 10))
        {
            errors.Add(new JsonObject
            {
                ["message"] = message,
                ["count"] = count
            });
        }

        var summary = new JsonObject
        {
            ["runId"] = context.Run.Id,
            ["siteUrl"] = context.Run.SiteUrl,
            ["mode"] = context.Run.Mode.ToString(),
            ["status"] = context.Run.Status.ToString(),
            ["startedOnUtc"] = context.Run.StartedOnUtc,
            ["finishedOnUtc"] = context.Run.FinishedOnUtc,
            ["steps"] = steps,
            ["topErrors"] = errors
        };

        // Bag entries are added only when present and of the expected type. An entry with any
        // other type is left out of the summary.
        if (context.Bag.TryGetValue("NextLegacySeoUrl", out var nextSeoUrl) && nextSeoUrl is DateTime nextSeoUrlDate)
            summary["nextLegacySeoUrlUtc"] = nextSeoUrlDate;

        if (context.Bag.TryGetValue("NextLegacySeoUrlImportCursor", out var nextSourceId) && nextSourceId is int nextSourceIdValue)
            summary["nextLegacySeoUrlSourceId"] = nextSourceIdValue;

        return summary.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Performs a migration run - an import, an undo of the import or a clearing of the target
    /// </summary>
    /// <param name="runId">Run identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task RunAsync(int runId, CancellationToken cancellationToken)
    {
        // A missing run, or one already Completed or Cancelled, is left alone. Any other status,
        // Failed included, is started or resumed.
        var run = await _runService.GetRunByIdAsync(runId);

        if (run == null || run.Status is MigrationRunStatus.Completed or MigrationRunStatus.Cancelled)
            return;

        var currentSettings = await _settingsService.LoadAsync(run.StoreId);

        var context = new MigrationContext
        {
            Run = run,
            //the revealed secrets are not stored in the options: read them from the current settings
            Settings = MigrationSettingsService.FromOptionsJson(run.OptionsJson, currentSettings),
            CancellationToken = cancellationToken
        };

        // Any earlier start counts as a resume, including one that ended Paused, Interrupted or
        // Failed.
        var resumed = run.StartedOnUtc.HasValue;

        run.Status = MigrationRunStatus.Running;
        run.StartedOnUtc ??= DateTime.UtcNow;
        run.FinishedOnUtc = null;
        run.LastError = null;
        run.MachineName = Environment.MachineName;
        // Written with UpdateRunAsync rather than SaveRunAsync, so the stored pause flag is
        // cleared too and an old pause request does not stop the resumed run.
        run.PauseRequested = false;

        await _runService.UpdateRunAsync(run);

        var currentHost = SiteInfo.GetBareHost(MigrationSettingsService.NormalizeSiteUrl(currentSettings.SiteUrl));
        var runHost = SiteInfo.GetBareHost(run.SiteUrl);

        // Checked only for Import or Preview runs that are resumed and have both hosts. Hosts that
        // differ only in letter case count as the same.
        if (resumed && run.Mode is MigrationRunMode.Import or MigrationRunMode.Preview && !string.IsNullOrEmpty(runHost)
            && !string.IsNullOrEmpty(currentHost)
            && !string.Equals(runHost, currentHost, StringComparison.OrdinalIgnoreCase))
        {
            run.Status = MigrationRunStatus.Failed;
            run.LastError = $"The current settings point to '{currentHost}', but the run targets site '{runHost}'. "
                + "Set the matching site URL before resuming.";
            run.FinishedOnUtc = DateTime.UtcNow;

            // This return comes before the try, so the finally block does not run: no summary is
            // built and the cancel flag is not reread.
            await _runService.UpdateRunAsync(run);
            await LogAsync(context, MigrationLogLevel.Error, run.LastError);

            return;
        }

        try
        {
            if (run.Mode == MigrationRunMode.Undo)
            {
                await LogAsync(context, MigrationLogLevel.Info, resumed
                    ? "Resume undoing the import"
                    : "Undo of the import");

                // Completed only when UndoAsync reports true. The return still passes through the
                // finally block, which stores the summary and the run.
                run.Status = await _undoService.UndoAsync(context) ? MigrationRunStatus.Completed : MigrationRunStatus.CompletedWithErrors;
                await _redirectService.ClearCacheAsync();

                return;
            }

            if (run.Mode == MigrationRunMode.Clear)
            {
                await LogAsync(context, MigrationLogLevel.Info, resumed
                    ? "Resume clearing the target"
                    : "Clearing the target before re-importing");

                run.Status = await _clearService.ClearAsync(context) ? MigrationRunStatus.Completed : MigrationRunStatus.CompletedWithErrors;

                return;
            }

            await LogAsync(context, MigrationLogLevel.Info, resumed
                ? "Resume migration"
                : $"{run.Mode} run started for {run.SiteUrl}");

            // Store, languages and currency are prepared only for step-based runs.
            await PrepareContextAsync(context);

            // Runs before the step rows are fetched, so the rows below already carry the reset
            // statuses.
            if (resumed)
                await PrepareResumeAsync(context);

            var order = GetStepOrder(run);

            foreach (var stepType in order)
                context.Steps[stepType] = await _runService.GetOrCreateStepAsync(run.Id, stepType);

            // Site is made Pending every time, so its migrator runs again on each start or resume
            // instead of RunStepAsync returning early.
            context.Steps[MigrationStepType.Site].Status = MigrationStepStatus.Pending;

            var failedOptionalSteps = false;

            foreach (var stepType in order)
            {
                var step = context.Steps[stepType];

                try
                {
                    await RunStepAsync(context, step);
                }
                catch (MigrationStepSkippedException exception)
                {
                    // A step can skip itself by throwing this exception. The run goes on, and the
                    // skip does not count as an error.
                    step.Status = MigrationStepStatus.Skipped;
                    step.Message = exception.Message;
                    step.FinishedOnUtc = DateTime.UtcNow;

                    await _runService.UpdateStepAsync(step);
                    await LogAsync(context, MigrationLogLevel.Warning,
                        $"{stepType} skipped: {exception.Message}");
                }
                catch (Exception exception) when (exception is not OperationCanceledException
                    and not MigrationPausedException)
                {
                    // Pause and cancel exceptions are filtered out here so they reach the handlers
                    // around the whole loop.
                    step.Status = MigrationStepStatus.Failed;
                    step.LastError = exception.Message;
                    step.Message = null;

                    await _runService.UpdateStepAsync(step);
                    await LogAsync(context, MigrationLogLevel.Error,
                        $"{stepType} failed: {exception.Message}", exception.ToString());

                    // The failed step has already been saved and logged with its stack trace, so
                    // the outer handler logs without it.
                    if (_criticalSteps.Contains(stepType))
                        throw;

                    failedOptionalSteps = true;
                }

                //store the expected counts for progress and verification
                if (stepType == MigrationStepType.Site)
                {
                    // Expected counts come from each migrator's CountAsync after Site has run, for
                    // progress display and verification.
                    foreach (var other in context.Steps.Values.Where(item => item.StepType != MigrationStepType.Site))
                    {
                        other.Expected = await GetMigrator(other.StepType).CountAsync(context);
                        await _runService.UpdateStepAsync(other);
                    }
                }
            }

            var finalSteps = await _runService.GetStepsAsync(run.Id);

            // Every stored step is checked, not just this attempt's, so errors left from an
            // earlier attempt still make the run CompletedWithErrors.
            run.Status = !failedOptionalSteps
                && !finalSteps.Any(step => step.Status is MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Failed)
                    ? MigrationRunStatus.Completed : MigrationRunStatus.CompletedWithErrors;

            await _redirectService.ClearCacheAsync();
        }
        catch (MigrationPausedException)
        {
            // Steps stay in their current status, so the next RunAsync continues where this one
            // stopped.
            run.Status = MigrationRunStatus.Paused;
            await LogAsync(context, MigrationLogLevel.Info, "Migration paused");
        }
        catch (OperationCanceledException)
        {
            // The run counts as cancelled if a cancel request is stored, or if the token was
            // cancelled while the host was not stopping. Any other cancellation, such as host
            // shutdown, ends it as Interrupted.
            if ((await _runService.GetRequestsAsync(run.Id)).Cancel
                || (context.CancellationToken.IsCancellationRequested && !_applicationLifetime.ApplicationStopping.IsCancellationRequested))
            {
                run.Status = MigrationRunStatus.Cancelled;

                // The interrupted step is marked Cancelled unless it had already reached a final
                // status.
                if (context.Step != null && context.Step.Status
                    is not (MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Skipped))
                {
                    context.Step.Status = MigrationStepStatus.Cancelled;
                    await _runService.UpdateStepAsync(context.Step);
                }

                await LogAsync(context, MigrationLogLevel.Warning, "Migration cancelled");
            }
            else
            {
                //the shutdown is not the user's decision - stay resumable
                run.Status = MigrationRunStatus.Interrupted;
                run.LastError = "The run timed out; it will be resumed automatically.";
                await LogAsync(context, MigrationLogLevel.Warning, run.LastError);
            }
        }
        catch (Exception exception)
        {
            // Critical step failures and errors outside the step loop end here.
            run.Status = MigrationRunStatus.Failed;
            run.LastError = exception.Message;

            try
            {
                // The stack trace is left out when the current step is Failed, because the step
                // loop has already logged it.
                await LogAsync(context, MigrationLogLevel.Error, "Migration failed: " + exception.Message,
                    context.Step?.Status == MigrationStepStatus.Failed ? null : exception.ToString());
            }
            catch
            {
                //the database logging may be the failed part itself
            }
        }
        finally
        {
            // Paused and Interrupted runs keep no end time, since they are expected to resume.
            if (run.Status is not (MigrationRunStatus.Paused or MigrationRunStatus.Interrupted))
            {
                run.FinishedOnUtc = DateTime.UtcNow;
            }

            if (run.Status != MigrationRunStatus.Running)
            {
                //keep a cancel request that arrived in the meantime
                run.CancelRequested = (await _runService.GetRequestsAsync(run.Id)).Cancel;
                run.PauseRequested = false;

                try
                {
                    // A failed summary is replaced by a small JSON object holding the error
                    // message, so the run is still saved.
                    run.SummaryJson = await BuildSummaryAsync(context);
                }
                catch (Exception exception)
                {
                    run.SummaryJson = JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = exception.Message });
                }
            }

            // Runs on every path through the try block, so the final status, error and summary are
            // always stored.
            await _runService.UpdateRunAsync(run);
        }
    }

    #endregion
}
