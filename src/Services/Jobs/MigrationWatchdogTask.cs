/*
 * Runs as a scheduled task that looks after migration runs in the background, and does nothing
 * unless the plugin is installed. It loads the default settings, then runs three phases in order,
 * each in its own try/catch, so a failure is logged and the next phase still runs. The first phase
 * marks stale Running runs as Interrupted and may restart one. It relies on the job runner's
 * running flag and CurrentRunId to avoid touching the run in progress. The second phase sends
 * pending password recovery messages in a clamped batch, and the third deletes old logs and
 * staging rows by the retention settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

public class MigrationWatchdogTask : IScheduleTask
{
    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly MigrationJobRunner _jobRunner;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;
    protected readonly PasswordRecoveryService _passwordRecoveryService;

    public MigrationWatchdogTask(
        ILogger logger,
        IPluginService pluginService,
        MigrationJobRunner jobRunner,
        MigrationLogService logService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService,
        PasswordRecoveryService passwordRecoveryService)
    {
        _logger = logger;
        _pluginService = pluginService;
        _jobRunner = jobRunner;
        _logService = logService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
        _passwordRecoveryService = passwordRecoveryService;
    }

    /// <summary>
    /// Works in two passes. The first marks stale Running runs as Interrupted, and the second
    /// starts at most one Interrupted run.
    /// </summary>
    protected async Task ResumeInterruptedRunsAsync(SquarespaceMigrationSettings settings)
    {
        bool jobRunning = await _jobRunner.IsRunningAsync();
        // Keeps the threshold between 1 and 60 minutes. For example, StaleAfterMinutes 0 becomes 1
        // minute and 90 becomes 60.
        TimeSpan staleAfter = TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60));

        foreach (MigrationRun run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Running))
        {
            // Skips runs that still show recent progress, and the run the runner is executing now.
            if (!MigrationRunService.IsStale(run, staleAfter) || _jobRunner.CurrentRunId == run.Id)
            {
                continue;
            }

            // When the runner is busy but reports no run id, the run it owns can't be told apart,
            // so no run is marked Interrupted.
            if (jobRunning && _jobRunner.CurrentRunId == 0)
            {
                continue;
            }

            run.Status = MigrationRunStatus.Interrupted;
            run.LastError = $"Run was still marked Running but had no recent progress; marked Interrupted by {SquarespaceMigrationDefaults.SystemName} watchdog.";
            await _runService.UpdateRunAsync(run);
            // Logged under the step the run had reached, taken from CurrentStepTypeId.
            await _logService.LogAsync(settings, run.Id, (MigrationStepType)run.CurrentStepTypeId, MigrationLogLevel.Warning, run.LastError);
        }

        // jobRunning was read before the first pass, so a runner that was busy at the start blocks
        // any resume this cycle.
        if (!settings.AutoResumeAfterRestart || jobRunning)
        {
            return;
        }

        foreach (MigrationRun run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Interrupted))
        {
            // Each run is gated by its own store's Enabled setting.
            SquarespaceMigrationSettings runSettings = await _settingsService.LoadAsync(run.StoreId);
            if (!runSettings.Enabled)
            {
                continue;
            }

            // If the run can't be started, the loop moves on to the next Interrupted run.
            if (await _jobRunner.TryStartAsync(run.Id))
            {
                await _logService.LogAsync(settings, run.Id, null, MigrationLogLevel.Info, "Resuming interrupted migration run.");
                return; // one runner at a time; pick the next on a later cycle.
            }
        }
    }

    /// <summary>
    /// A retention value of zero or less switches off that cleanup. For example, LogRetentionDays
    /// 30 deletes log entries older than the current UTC time minus 30 days.
    /// </summary>
    protected async Task DeleteOldDataAsync(SquarespaceMigrationSettings settings)
    {
        if (settings.LogRetentionDays > 0)
        {
            await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
        }

        if (settings.StagingRetentionDays > 0)
        {
            IList<MigrationRun> finishedRuns = await _runService.GetFinishedRunsAsync(DateTime.UtcNow.AddDays(-settings.StagingRetentionDays));
            foreach (MigrationRun run in finishedRuns)
            {
                // Staging rows are deleted only for finished runs that still have some, which
                // skips runs already cleaned.
                if (await _stagingService.CountAsync(run.Id) > 0)
                {
                    await _stagingService.DeleteByRunAsync(run.Id);
                }
            }
        }
    }

    public async Task ExecuteAsync()
    {
        PluginDescriptor descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(SquarespaceMigrationDefaults.SystemName);
        // A null descriptor and a descriptor with Installed false both end the task here.
        if (descriptor?.Installed != true)
        {
            return;
        }

        // These settings are loaded without a store id and supply the thresholds and batch size.
        // The resume pass loads each run's own store settings separately.
        SquarespaceMigrationSettings settings = await _settingsService.LoadAsync();

        try
        {
            await ResumeInterruptedRunsAsync(settings);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"{SquarespaceMigrationDefaults.SystemName} resume failed: {exception.Message}", exception);
        }

        try
        {
            // The batch is kept between 1 and 10000. For example, a setting of 0 sends 1 message.
            await _passwordRecoveryService.SendPendingAsync(Math.Clamp(settings.PasswordRecoveryBatchSize, 1, 10000));
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"{SquarespaceMigrationDefaults.SystemName} password recovery send failed: {exception.Message}", exception);
        }

        try
        {
            await DeleteOldDataAsync(settings);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"{SquarespaceMigrationDefaults.SystemName} old data cleanup failed: {exception.Message}", exception);
        }
    }
}
