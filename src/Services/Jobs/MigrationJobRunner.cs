using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Caching;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

/// <summary>
/// Thrown from a step's execute() when the run has been asked to pause.
/// </summary>
public class MigrationPausedException : Exception
{
    public MigrationPausedException()
        : base("Migration paused.")
    {
    }
}

/// <summary>
/// Signals a clean user-requested cancel. Subclasses OperationCanceledException so any
/// OperationCanceledException lands in the same path.
/// </summary>
public class MigrationCancelledException : OperationCanceledException
{
    public MigrationCancelledException()
        : base("Migration cancelled.")
    {
    }
}

/// <summary>
/// Thrown from a step's execute() when the user asked to skip the current step.
/// </summary>
public class MigrationStepSkippedException : Exception
{
    public MigrationStepSkippedException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Thrown from a step's execute() when the step refuses to run.
/// </summary>
public class MigrationStepAbortedException : Exception
{
    public MigrationStepAbortedException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Outcome of a single step's load attempt.
///   Inserted — a new nopCommerce record was created.
///   Updated  — an existing record was updated.
///   Skipped  — the Load declined to write.
/// </summary>
public record LoadResult(LoadOutcome Outcome, int NopEntityId = 0, string Message = null)
{
    public static LoadResult Inserted(int id) => new(LoadOutcome.Inserted, id);
    public static LoadResult Updated(int id) => new(LoadOutcome.Updated, id);
    public static LoadResult Skipped(string message = null, int entityId = 0) => new(LoadOutcome.Skipped, entityId, message);
}

/// <summary>
/// Runs the migration engine in-process. The admin kicks off a run with <see cref="TryStartAsync"/>,
/// which launches the engine on a detached worker under the cross-process <c>RunLockKey</c>, then
/// waits briefly for it to take the lock so the page can redirect to a live run.
/// </summary>
public class MigrationJobRunner
{
    /// <summary>Per-process start-serialization gate (the cross-process guard is RunLockKey).</summary>
    private static readonly SemaphoreSlim _startSemaphore = new(1, 1);

    /// <summary>The id of the run this process is currently executing, or 0 when idle.</summary>
    private static volatile int _currentRunId;

    protected readonly IHostApplicationLifetime _applicationLifetime;
    protected readonly ILocker _locker;
    protected readonly IServiceScopeFactory _serviceScopeFactory;

    public MigrationJobRunner(IHostApplicationLifetime applicationLifetime,
        ILocker locker,
        IServiceScopeFactory serviceScopeFactory)
    {
        _applicationLifetime = applicationLifetime;
        _locker = locker;
        _serviceScopeFactory = serviceScopeFactory;
    }

    /// <summary>
    /// The engine runs outside of a web request, so nopCommerce code that depends on the current
    /// HTTP context would fail. Synthesize a context whose scheme / host / path-base come from the
    /// run's store URL.
    /// </summary>
    protected static HttpContext BuildSyntheticHttpContext(IServiceProvider requestServices, string storeUrl)
    {
        var scheme = Uri.UriSchemeHttp;
        var authority = string.Empty;
        var pathBase = string.Empty;

        if (!string.IsNullOrWhiteSpace(storeUrl) && Uri.TryCreate(storeUrl.Trim(), UriKind.Absolute, out var uri))
        {
            scheme = uri.Scheme;
            authority = uri.Authority;
            pathBase = uri.AbsolutePath.TrimEnd('/');
        }

        var context = new DefaultHttpContext
        {
            RequestServices = requestServices
        };

        context.Request.Scheme = scheme;

        if (!string.IsNullOrEmpty(authority))
            context.Request.Host = new HostString(authority);

        context.Request.PathBase = string.IsNullOrEmpty(pathBase) ? PathString.Empty : new PathString(pathBase);
        context.Request.Path = new PathString($"/{MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Infrastructure.RouteProvider.PluginBasePath}/{Nop.Services.ScheduleTasks.NopTaskDefaults.ScheduleTaskPath}");
        context.Request.Method = HttpMethods.Post;

        return context;
    }

    /// <summary>Runs the engine until it finishes, fails, or is stopped.</summary>
    protected async Task RunDetachedAsync(int runId, TaskCompletionSource<bool> started, CultureInfo culture)
    {
        // File logger with "always log" — independent of the nopCommerce log settings.
        var alwaysLogger = new ZENDATRALogger(true);
        var stoppingRegistration = new CancellationTokenRegistration();

        try
        {
            // Preserve the user's culture on this detached worker
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;

            using var scope = _serviceScopeFactory.CreateScope();
            var serviceProvider = scope.ServiceProvider;

            var run = await serviceProvider.GetRequiredService<MigrationRunService>().GetRunByIdAsync(runId);

            if (run == null)
            {
                started.TrySetResult(false);

                return;
            }

            // Install a synthetic HttpContext so any nopCommerce code that depends on the current
            // request still resolves.
            var stores = serviceProvider.GetRequiredService<IStoreService>();
            var store = await stores.GetStoreByIdAsync(run.StoreId);
            var httpContextAccessor = serviceProvider.GetRequiredService<IHttpContextAccessor>();
            var actionContextAccessor = serviceProvider.GetService<IActionContextAccessor>();

            var context = BuildSyntheticHttpContext(serviceProvider, store?.Url);

            httpContextAccessor.HttpContext = context;

            if (actionContextAccessor != null)
                actionContextAccessor.ActionContext = new ActionContext(context, new(), new());

            try
            {
                var engine = serviceProvider.GetRequiredService<MigrationEngine>();

                using var cancellationTokenSource = new CancellationTokenSource();

                stoppingRegistration = _applicationLifetime.ApplicationStopping.Register(() =>
                {
                    try
                    {
                        cancellationTokenSource.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // The cancellation source is already disposed — nothing left to cancel.
                    }
                });

                var lockTaken = false;

                await _locker.RunWithHeartbeatAsync(SquarespaceMigrationDefaults.RunLockKey,
                    SquarespaceMigrationDefaults.RunLockExpiration,
                    SquarespaceMigrationDefaults.HeartbeatInterval, async cancellationToken =>
                    {
                        lockTaken = true;
                        _currentRunId = runId;
                        started.TrySetResult(true);
                        await engine.RunAsync(runId, cancellationToken);
                    }, cancellationTokenSource);

                if (!lockTaken)
                    started.TrySetResult(false); // another run started between the check and now
            }
            finally
            {
                if (_currentRunId == runId)
                    _currentRunId = 0;

                if (actionContextAccessor != null)
                    actionContextAccessor.ActionContext = null;

                httpContextAccessor.HttpContext = null;
            }
        }
        catch (Exception exception)
        {
            started.TrySetResult(false);

            var error = $"{SquarespaceMigrationDefaults.SystemName}. Migration run {runId} error: {exception.Message}";

            // Log from a fresh scope.
            try
            {
                using var errorScope = _serviceScopeFactory.CreateScope();

                await errorScope.ServiceProvider.GetRequiredService<Nop.Services.Logging.ILogger>().ErrorAsync(error, exception);
            }
            catch
            {
                // The log store failed — the file logger below still records the failure.
            }

            await alwaysLogger.LogMessageAsync($"{error}{Environment.NewLine}{exception}");
        }
        finally
        {
            stoppingRegistration.Dispose();
        }
    }

    /// <summary>True if another machine still holds a fresh Running run; stale rows and rows
    /// from this machine don't block a new start.</summary>
    protected virtual async Task<bool> IsRunningElsewhereAsync(int runId)
    {
        using var scope = _serviceScopeFactory.CreateScope();

        var runService = scope.ServiceProvider.GetRequiredService<MigrationRunService>();
        var settings = await scope.ServiceProvider.GetRequiredService<MigrationSettingsService>().LoadAsync();
        var staleAfter = TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60));

        return (await runService.GetRunsByStatusAsync(MigrationRunStatus.Running)).Any(run =>
            run.Id != runId
            && !string.IsNullOrEmpty(run.MachineName)
            && !string.Equals(run.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            && !MigrationRunService.IsStale(run, staleAfter));
    }

    /// <summary>
    /// Starts the engine for a run in the background. Returns false if a run is already
    /// running or the engine failed to start; true if the engine acquired the lock, or if it didn't
    /// signal within <see cref="SquarespaceMigrationDefaults.StartWait"/> (the worker keeps running,
    /// and the admin page polls until it settles).
    /// </summary>
    public virtual async Task<bool> TryStartAsync(int runId)
    {
        // Serialize start attempts: the IsTaskRunningAsync check isn't atomic, and a concurrent
        // admin double-submit could otherwise spawn two engines.
        await _startSemaphore.WaitAsync();

        try
        {
            // Fast path: a live job is already running.
            if (await _locker.IsTaskRunningAsync(SquarespaceMigrationDefaults.RunLockKey))
                return false;

            // A fresh Running run on another machine blocks this start.
            if (await IsRunningElsewhereAsync(runId))
                return false;

            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var culture = CultureInfo.CurrentCulture;

            // Launch detached, with the ExecutionContext flow suppressed so the worker doesn't
            // inherit the admin request's context. Then wait until either the worker signals
            // (started TCS) or StartWait elapses.
            AsyncFlowControl? flowControl = ExecutionContext.IsFlowSuppressed() ? null : ExecutionContext.SuppressFlow();

            try
            {
                _ = Task.Run(() => RunDetachedAsync(runId, started, culture));
            }
            finally
            {
                flowControl?.Undo();
            }

            return await Task.WhenAny(started.Task, Task.Delay(SquarespaceMigrationDefaults.StartWait)) != started.Task
                   || started.Task.Result;
        }
        finally
        {
            _startSemaphore.Release();
        }
    }

    /// <summary>Whether a migration engine run is currently in progress.</summary>
    public virtual async Task<bool> IsRunningAsync()
    {
        return await _locker.IsTaskRunningAsync(SquarespaceMigrationDefaults.RunLockKey);
    }

    /// <summary>The id of the run this process is currently executing, or 0 when idle.</summary>
    public virtual int CurrentRunId => _currentRunId;

    /// <summary>
    /// True when the run is actually being executed:
    ///   1. this process is running it → true
    ///   2. this process is running another run, or the run isn't Running → false
    ///   3. otherwise → true when the run isn't stale and the run lock is held.
    /// </summary>
    public virtual async Task<bool> IsExecutingAsync(MigrationRun run, TimeSpan staleAfter)
    {
        if (run == null)
            return false;

        if (_currentRunId == run.Id)
            return true;

        if (_currentRunId != 0 || run.Status != MigrationRunStatus.Running)
            return false;

        return !MigrationRunService.IsStale(run, staleAfter) && await IsRunningAsync();
    }

    /// <summary>
    /// Cancels the active run through the run lock. Returns true if a cancel was signalled, false if
    /// the run isn't being executed (<see cref="IsExecutingAsync"/>).
    /// </summary>
    public virtual async Task<bool> CancelAsync(MigrationRun run, TimeSpan staleAfter)
    {
        if (!await IsExecutingAsync(run, staleAfter))
            return false;

        await _locker.CancelTaskAsync(SquarespaceMigrationDefaults.RunLockKey, SquarespaceMigrationDefaults.RunLockExpiration);

        return true;
    }
}
