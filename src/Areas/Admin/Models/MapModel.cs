using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the migration map model
/// </summary>
public record MapModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the entity type identifier
    /// </summary>
    public int EntityTypeId { get; set; }

    /// <summary>
    /// Gets or sets the entity type
    /// </summary>
    public string EntityType { get; set; }

    /// <summary>
    /// Gets or sets the source key
    /// </summary>
    public string SourceKey { get; set; }

    /// <summary>
    /// Gets or sets the slug
    /// </summary>
    public string Slug { get; set; }

    /// <summary>
    /// Gets or sets the source path
    /// </summary>
    public string SourcePath { get; set; }

    /// <summary>
    /// Gets or sets the nop entity name
    /// </summary>
    public string NopEntityName { get; set; }

    /// <summary>
    /// Gets or sets the nop entity identifier
    /// </summary>
    public int NopEntityId { get; set; }

    /// <summary>
    /// Gets or sets the nop edit URL
    /// </summary>
    public string NopEditUrl { get; set; }

    /// <summary>
    /// Gets or sets whether created by plugin
    /// </summary>
    public bool CreatedByPlugin { get; set; }

    /// <summary>
    /// Gets or sets the store name
    /// </summary>
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets the run identifier
    /// </summary>
    public int RunId { get; set; }

    /// <summary>
    /// Gets or sets the updated date
    /// </summary>
    public DateTime UpdatedOn { get; set; }

    #endregion
}
