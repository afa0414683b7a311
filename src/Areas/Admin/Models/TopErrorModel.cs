/*
 * Admin view model pairing an error message text with an integer count for it.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

/// <summary>Represents a top error model.</summary>
public record TopErrorModel : BaseNopModel
{
    #region Properties
    public string Message { get; set; } = null!;
    public int Count { get; set; }
    #endregion
}
