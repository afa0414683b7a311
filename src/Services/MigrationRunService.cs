/*
 * Stores and queries migration runs and their per-step records through two repositories, and
 * offers static helpers that judge a run's state. A run's requested steps are packed into a 64-bit
 * mask with one bit per step type, which HasStep tests. Cancel and pause flags are written and
 * read by set-based queries keyed by run id, so a worker polling GetRequestsAsync sees a flag
 * without reloading the whole run. Step records are created on demand per run and step type, and
 * DeleteRunAsync removes them with their run.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using LinqToDB;
using Nop.Core;
using Nop.Data;
using System.Linq.Expressions;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

/// <summary>
/// Persistence and control helpers for migration runs.
/// </summary>
public class MigrationRunService
{
    protected readonly IRepository<MigrationRun> _runRepository;
    protected readonly IRepository<MigrationStep> _stepRepository;

    public MigrationRunService(
        IRepository<MigrationRun> runRepository,
        IRepository<MigrationStep> stepRepository)
    {
        _runRepository = runRepository;
        _stepRepository = stepRepository;
    }

    /// <summary>
    /// Each step type maps to the bit at the position of its numeric value, so a value of 3 gives
    /// 8; values must stay within 0 to 63 for each type to get its own bit.
    /// </summary>
    public static long StepBit(MigrationStepType stepType) => 1L << (int)stepType;

    public static bool HasStep(MigrationRun run, MigrationStepType stepType) =>
        (run.StepsMask & StepBit(stepType)) != 0L;

    /// <summary>
    /// Creates a run with the requested steps.
    /// </summary>
    public virtual async Task<MigrationRun> CreateRunAsync(int storeId, string siteUrl,
        MigrationRunMode mode, IEnumerable<MigrationStepType> steps, string optionsJson, int customerId)
    {
        var now = DateTime.UtcNow;

        var run = new MigrationRun
        {
            StoreId = storeId,
            SiteUrl = CommonHelper.EnsureMaximumLength(siteUrl, 400),
            Status = MigrationRunStatus.Created,
            Mode = mode,
            StepsMask = steps.Aggregate(0L, (mask, step) => mask | StepBit(step)),
            OptionsJson = optionsJson,
            StartedByCustomerId = customerId,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };

        await _runRepository.InsertAsync(run, false);

        return run;
    }

    /// <summary>
    /// Returns null when no run has that id.
    /// </summary>
    public virtual Task<MigrationRun> GetRunByIdAsync(int runId) =>
        _runRepository.Table.FirstOrDefaultAsync(run => run.Id == runId);

    /// <summary>
    /// The highest Id counts as latest, not the newest timestamp; the result is null when the store
    /// has no runs.
    /// </summary>
    public virtual Task<MigrationRun> GetLatestRunAsync(int storeId) =>
        _runRepository.Table
            .Where(run => run.StoreId == storeId)
            .OrderByDescending(run => run.Id)
            .FirstOrDefaultAsync();

    /// <summary>
    /// With the default page size every matching run comes back in a single page, newest first; a
    /// null storeId searches all stores.
    /// </summary>
    public virtual Task<IPagedList<MigrationRun>> SearchRunsAsync(int? storeId = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _runRepository.Table;

        if (storeId.HasValue)
            query = query.Where(run => run.StoreId == storeId.Value);

        return query.OrderByDescending(run => run.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<IList<MigrationRun>> GetRunsByStatusAsync(params MigrationRunStatus[] statuses)
    {
        // Statuses are turned into ints because the query filters on the StatusId column; calling
        // with no statuses matches nothing and returns an empty list.
        var statusIds = statuses.Select(status => (int)status).ToArray();

        return await _runRepository.Table
            .Where(run => statusIds.Contains(run.StatusId))
            .OrderBy(run => run.Id)
            .ToListAsync();
    }

    /// <summary>Finished runs (including failed/cancelled) older than the given UTC time.</summary>
    public virtual async Task<IList<MigrationRun>> GetFinishedRunsAsync(DateTime finishedBeforeUtc)
    {
        // Runs without a FinishedOnUtc are excluded, so runs still in progress are never returned.
        return await _runRepository.Table
            .Where(run => run.FinishedOnUtc != null && run.FinishedOnUtc < finishedBeforeUtc)
            .OrderBy(run => run.Id)
            .ToListAsync();
    }

    public virtual async Task UpdateRunAsync(MigrationRun run)
    {
        // UpdatedOnUtc is refreshed on every save, and the text fields are trimmed to 4000 and 100
        // characters first.
        run.UpdatedOnUtc = DateTime.UtcNow;
        run.LastError = CommonHelper.EnsureMaximumLength(run.LastError, 4000);
        run.MachineName = CommonHelper.EnsureMaximumLength(run.MachineName, 100);

        await _runRepository.UpdateAsync(run, false);
    }

    /// <summary>
    /// Sets cancel/pause request flags directly in the store and bumps UpdatedOnUtc.
    /// </summary>
    public virtual async Task SetRequestsAsync(int runId, bool? cancel = null, bool? pause = null)
    {
        // Builds a single update on the matching row without loading it; UpdatedOnUtc is always
        // set, while each flag is written only when its argument is non-null, so passing neither
        // just touches the timestamp. An unknown id updates no row.
        var query = _runRepository.Table
            .Where(run => run.Id == runId)
            .Set(run => run.UpdatedOnUtc, DateTime.UtcNow);

        if (cancel.HasValue)
            query = query.Set(run => run.CancelRequested, cancel.Value);

        if (pause.HasValue)
            query = query.Set(run => run.PauseRequested, pause.Value);

        await query.UpdateAsync();
    }

    /// <summary>Marks a run as cancelled and fills completion timestamp.</summary>
    public virtual async Task MarkCancelledAsync(int runId)
    {
        var now = DateTime.UtcNow;

        // One statement sets the status to Cancelled, raises the cancel flag, clears pause and
        // stamps both times, so IsFinal then holds and GetRequestsAsync reports cancel without
        // pause.
        await _runRepository.Table
            .Where(run => run.Id == runId)
            .Set(run => run.StatusId, (int)MigrationRunStatus.Cancelled)
            .Set(run => run.CancelRequested, true)
            .Set(run => run.PauseRequested, false)
            .Set(run => run.FinishedOnUtc, now)
            .Set(run => run.UpdatedOnUtc, now)
            .UpdateAsync();
    }

    /// <summary>Deletes a run together with its step records.</summary>
    public virtual async Task DeleteRunAsync(MigrationRun run)
    {
        // Step records go first, so none are left referring to a deleted run.
        await _stepRepository.DeleteAsync(step => step.RunId == run.Id);
        await _runRepository.DeleteAsync(run, false);
    }

    public virtual async Task<(bool Cancel, bool Pause)> GetRequestsAsync(int runId)
    {
        var run = await _runRepository.Table
            .Where(run => run.Id == runId)
            .Select(run => new { run.CancelRequested, run.PauseRequested })
            .FirstOrDefaultAsync();

        // A run that no longer exists is reported as cancel requested, so a worker whose run was
        // deleted stops.
        return run == null ? (true, false) : (run.CancelRequested, run.PauseRequested);
    }

    /// <summary>
    /// A RUNNING run is stale when its heartbeat has not been refreshed for longer than
    /// the given interval.
    /// </summary>
    public static bool IsStale(MigrationRun run, TimeSpan staleAfter)
    {
        if (run.Status != MigrationRunStatus.Running)
            return false;

        // Falls back from the heartbeat to the start time and then to the last update. For
        // example, with no heartbeat, a start 10 minutes ago and staleAfter of 5 minutes, the run
        // is stale.
        var lastSign = run.HeartbeatUtc ?? run.StartedOnUtc ?? run.UpdatedOnUtc;

        return DateTime.UtcNow - lastSign > staleAfter;
    }

    /// <summary>A run that can no longer be resumed.</summary>
    public static bool IsFinal(MigrationRun run) =>
        run.Status is MigrationRunStatus.Completed or MigrationRunStatus.CompletedWithErrors
            or MigrationRunStatus.Failed or MigrationRunStatus.Cancelled;

    public virtual async Task<IList<MigrationStep>> GetStepsAsync(int runId)
    {
        // Steps come back in the numeric order of their step type.
        return await _stepRepository.Table
            .Where(step => step.RunId == runId)
            .OrderBy(step => step.StepTypeId)
            .ToListAsync();
    }

    /// <summary>Returns the existing step record or creates a PENDING one.</summary>
    public virtual async Task<MigrationStep> GetOrCreateStepAsync(int runId, MigrationStepType stepType)
    {
        var step = await _stepRepository.Table
            .Where(step => step.RunId == runId && step.StepTypeId == (int)stepType)
            .FirstOrDefaultAsync();

        if (step != null)
            return step;

        // No record exists yet for this run and type, so a Pending one is inserted and returned.
        step = new MigrationStep
        {
            RunId = runId,
            StepType = stepType,
            Status = MigrationStepStatus.Pending
        };

        await _stepRepository.InsertAsync(step, false);

        return step;
    }

    public virtual async Task UpdateStepAsync(MigrationStep step)
    {
        // Message and ExtractCursor are trimmed to 1000 characters and LastError to 4000 before
        // saving.
        step.LastError = CommonHelper.EnsureMaximumLength(step.LastError, 4000);
        step.Message = CommonHelper.EnsureMaximumLength(step.Message, 1000);
        step.ExtractCursor = CommonHelper.EnsureMaximumLength(step.ExtractCursor, 1000);

        await _stepRepository.UpdateAsync(step, false);
    }
}
