/*
 * Admin view model for one log line, with its timestamp held as display text.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

/// <summary>Represents a log line model.</summary>
public record LogLineModel : BaseNopModel
{
    #region Properties
    public int Id { get; set; }
    public string CreatedOn { get; set; } = null!;
    /// <summary>
    /// Numeric level paired with the Level text below.
    /// </summary>
    public int LevelId { get; set; }
    public string Level { get; set; } = null!;
    public string Message { get; set; } = null!;
    #endregion
}
