/*
 * Holds one extracted Squarespace object for a run as raw JSON, along with its parent key, sort
 * order and status. StepType, EntityType and Status are typed views over StepTypeId, EntityTypeId
 * and StatusId, and setting one rewrites its int column, so both forms always agree.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

/// <summary>
/// One raw extracted Squarespace object, kept as JSON.
/// </summary>
public class MigrationStaging : BaseEntity
{
    public int RunId { get; set; }

    /// <summary>MigrationStepType value that produced this row.</summary>
    public int StepTypeId { get; set; }

    /// <summary>SquarespaceEntityType value.</summary>
    public int EntityTypeId { get; set; }

    public string SourceKey { get; set; }

    public string ParentKey { get; set; }

    public int SortOrder { get; set; }

    public string Json { get; set; }

    /// <summary>StagingStatus value.</summary>
    public int StatusId { get; set; }

    public int NopEntityId { get; set; }

    public string Error { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    public SquarespaceEntityType EntityType
    {
        get => (SquarespaceEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }

    /// <summary>
    /// Casting never checks the value, so a StatusId outside StagingStatus reads back as an
    /// undefined member instead of throwing.
    /// </summary>
    public StagingStatus Status
    {
        get => (StagingStatus)StatusId;
        set => StatusId = (int)value;
    }
}
