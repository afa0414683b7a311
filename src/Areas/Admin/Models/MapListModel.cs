using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the migration map list model
/// </summary>
public record MapListModel : BasePagedListModel<MapModel>
{
}
