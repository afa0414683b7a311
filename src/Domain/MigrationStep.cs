using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

/// <summary>
/// Progress of one pipeline step within a run.
/// </summary>
public class MigrationStep : BaseEntity
{
    public int RunId { get; set; }

    /// <summary>MigrationStepType value.</summary>
    public int StepTypeId { get; set; }

    /// <summary>MigrationStepStatus value.</summary>
    public int StatusId { get; set; }

    /// <summary>Expected record count, when known.</summary>
    public int? Expected { get; set; }

    public int Extracted { get; set; }

    public int Processed { get; set; }

    public int Succeeded { get; set; }

    public int Failed { get; set; }

    public int Skipped { get; set; }

    public int Updated { get; set; }

    /// <summary>Id of the last staged row handled.</summary>
    public int LastStagingId { get; set; }

    /// <summary>Opaque extractor cursor.</summary>
    public string ExtractCursor { get; set; }

    public DateTime? StartedOnUtc { get; set; }

    public DateTime? FinishedOnUtc { get; set; }

    public string LastError { get; set; }

    public string Message { get; set; }

    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    public MigrationStepStatus Status
    {
        get => (MigrationStepStatus)StatusId;
        set => StatusId = (int)value;
    }
}
