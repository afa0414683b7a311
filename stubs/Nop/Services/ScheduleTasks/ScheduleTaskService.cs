// Stand-in of nopCommerce's schedule tasks (Nop.Services.ScheduleTasks): the ScheduleTask table and the task interface the
// host runs.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

/// <summary>A task the host runs on a schedule (the ScheduleTask row names its type).</summary>
public interface IScheduleTask
{
    Task ExecuteAsync();
}

/// <summary>Constants of the schedule tasks.</summary>
public static class NopTaskDefaults
{
    /// <summary>Path of the request that runs a schedule task.</summary>
    public static string ScheduleTaskPath => "scheduletask/runtask";
}

/// <summary>Reads and writes schedule tasks.</summary>
public interface IScheduleTaskService
{
    /// <summary>All tasks (the disabled ones too when <paramref name="showHidden"/>).</summary>
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);

    /// <summary>The task of the type name, or null.</summary>
    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    Task InsertTaskAsync(ScheduleTask task);

    Task UpdateTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}

/// <summary>Schedule task service over the ScheduleTask table.</summary>
public class ScheduleTaskService : IScheduleTaskService
{
    protected readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public virtual async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
        await _taskRepository.Table
            .Where(task => showHidden || task.Enabled)
            .OrderByDescending(task => task.Seconds)
            .ThenBy(task => task.Id)
            .ToListAsync();

    public virtual async Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;

        type = type.Trim();

        return await _taskRepository.Table
            .Where(task => task.Type == type)
            .OrderByDescending(task => task.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task InsertTaskAsync(ScheduleTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        if (task.Enabled && !task.LastEnabledUtc.HasValue)
            task.LastEnabledUtc = DateTime.UtcNow;

        await _taskRepository.InsertAsync(task, false);
    }

    public virtual async Task UpdateTaskAsync(ScheduleTask task) => await _taskRepository.UpdateAsync(task, false);

    public virtual async Task DeleteTaskAsync(ScheduleTask task) => await _taskRepository.DeleteAsync(task, false);
}
