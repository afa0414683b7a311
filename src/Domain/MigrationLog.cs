/*
 * Describes one structured log entry for a migration run, with optional links to a source key and
 * a Nop entity. The typed properties below read and write the same Id columns, so both views
 * always agree.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

/// <summary>
/// One structured log line for a migration run.
/// </summary>
public class MigrationLog : BaseEntity
{
    public int RunId { get; set; }

    /// <summary>MigrationStepType value.</summary>
    public int StepTypeId { get; set; }

    /// <summary>MigrationLogLevel value.</summary>
    public int LogLevelId { get; set; }

    /// <summary>SquarespaceEntityType value.</summary>
    public int EntityTypeId { get; set; }

    public string SourceKey { get; set; }

    public int NopEntityId { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Casting never checks the value, so an unknown LogLevelId reads back as an undefined
    /// MigrationLogLevel instead of throwing.
    /// </summary>
    public MigrationLogLevel LogLevel
    {
        get => (MigrationLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }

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
}
