// Stands in for nopCommerce's schedule task domain type (Nop.Core.Domain.ScheduleTasks).
namespace Nop.Core.Domain.ScheduleTasks;

/// <summary>A task the host runs every <see cref="Seconds"/> seconds by resolving <see cref="Type"/>.</summary>
public partial class ScheduleTask : BaseEntity
{
    public string Name { get; set; }
    public int Seconds { get; set; }
    public string Type { get; set; }
    public DateTime? LastEnabledUtc { get; set; }
    public bool Enabled { get; set; }
    public bool StopOnError { get; set; }
    public DateTime? LastStartUtc { get; set; }
    public DateTime? LastEndUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
}
