using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

/// <summary>
/// Identity map: one row per Squarespace object and the Nop entity it became.
/// </summary>
public class MigrationMap : BaseEntity
{
    public int StoreId { get; set; }

    /// <summary>SquarespaceEntityType value.</summary>
    public int EntityTypeId { get; set; }

    public string SourceKey { get; set; }

    public string Slug { get; set; }

    public string SourcePath { get; set; }

    public string SourcePathHash { get; set; }

    /// <summary>Target entity name, for example 'Category' or 'Product'.</summary>
    public string NopEntityName { get; set; }

    public int NopEntityId { get; set; }

    public int ParentNopEntityId { get; set; }

    /// <summary>True when the importer created the entity, false when it matched a pre existing one.</summary>
    public bool CreatedByPlugin { get; set; }

    public DateTime? SourceModifiedUtc { get; set; }

    /// <summary>Hash of the staged content, to detect unchanged records.</summary>
    public string ContentHash { get; set; }

    public int RunId { get; set; }

    public int CreatedByRunId { get; set; }

    public string ExtraJson { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public SquarespaceEntityType EntityType
    {
        get => (SquarespaceEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }
}
