// Stand-in of nopCommerce's task runner: runs each enabled row of the ScheduleTask table every Seconds, in a new scope.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.ScheduleTasks;

namespace Nop.Web.Host;

public class ScheduleTaskHost : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ScheduleTaskHost> _logger;
    private readonly TimeSpan _poll;

    public ScheduleTaskHost(IServiceProvider serviceProvider, ILogger<ScheduleTaskHost> logger, IConfiguration configuration)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _poll = TimeSpan.FromSeconds(configuration.GetValue("ScheduleTasks:PollSeconds", 10));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(_poll, stoppingToken).ContinueWith(_ => { });
            if (stoppingToken.IsCancellationRequested)
                break;
            try
            {
                await RunDueTasksAsync();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Schedule task loop failed");
            }
        }
    }

    /// <summary>Runs every enabled task whose period has passed since its last start.</summary>
    public async Task RunDueTasksAsync()
    {
        List<ScheduleTask> tasks;
        await using (var scope = _serviceProvider.CreateAsyncScope())
            tasks = scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>().Table.Where(t => t.Enabled).ToList();

        foreach (var task in tasks.Where(t => t.LastStartUtc == null || t.LastStartUtc.Value.AddSeconds(t.Seconds) <= DateTime.UtcNow))
            await RunTaskAsync(task);
    }

    /// <summary>
    /// In this stub the task runs on every call, with no lock and no check for a run still in
    /// progress. nopCommerce's runner can take a lock, and it skips a task whose last start is
    /// newer than its last end.
    /// </summary>
    public async Task RunTaskAsync(ScheduleTask task)
    {
        await using var scope = _serviceProvider.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>();
        task.LastStartUtc = DateTime.UtcNow;
        await repository.UpdateAsync(task, false);
        try
        {
            var type = Type.GetType(task.Type, throwOnError: true)!;
            var instance = (IScheduleTask)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type);
            await instance.ExecuteAsync();
            task.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Schedule task {Name} failed", task.Name);
            if (task.StopOnError)
                task.Enabled = false;
        }
        task.LastEndUtc = DateTime.UtcNow;
        await repository.UpdateAsync(task, false);
    }
}
