/*
 * Paging search filter for runs, whose StoreId starts at zero unless set.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

public record RunSearchModel : BaseSearchModel
{
    public int StoreId { get; set; } = 0;
}
