using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

/// <summary>
/// One migration execution.
/// </summary>
public class MigrationRun : BaseEntity
{
    public int StoreId { get; set; }

    public string SiteUrl { get; set; }

    /// <summary>MigrationRunStatus value.</summary>
    public int StatusId { get; set; }

    /// <summary>MigrationRunMode value.</summary>
    public int ModeId { get; set; }

    /// <summary>Flags of the steps this run covers.</summary>
    public long StepsMask { get; set; }

    public string OptionsJson { get; set; }

    /// <summary>MigrationStepType value of the step currently executing.</summary>
    public int CurrentStepTypeId { get; set; }

    public bool CancelRequested { get; set; }

    public bool PauseRequested { get; set; }

    public DateTime? StartedOnUtc { get; set; }

    public DateTime? FinishedOnUtc { get; set; }

    /// <summary>Last sign of life from the worker executing the run.</summary>
    public DateTime? HeartbeatUtc { get; set; }

    public string LastError { get; set; }

    /// <summary>Final counters snapshot as JSON.</summary>
    public string SummaryJson { get; set; }

    public int StartedByCustomerId { get; set; }

    public string MachineName { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public MigrationRunStatus Status
    {
        get => (MigrationRunStatus)StatusId;
        set => StatusId = (int)value;
    }

    public MigrationRunMode Mode
    {
        get => (MigrationRunMode)ModeId;
        set => ModeId = (int)value;
    }
}
