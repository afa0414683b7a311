// Stands in for nopCommerce's logging domain types (Nop.Core.Domain.Logging).
namespace Nop.Core.Domain.Logging;

/// <summary>A line of the host's system log.</summary>
public partial class Log : BaseEntity
{
    public int LogLevelId { get; set; }
    public string ShortMessage { get; set; }
    public string FullMessage { get; set; }
    public int? CustomerId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
