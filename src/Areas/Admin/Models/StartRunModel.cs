/*
 * Carries a request to start a run: the chosen step type ids, an optional order date range and a
 * dry-run flag.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

public record StartRunModel : BaseNopModel
{
    public StartRunModel()
    {
        Steps = [];
    }

    public IList<int> Steps { get; set; }
    public DateTime? OrdersFromDate { get; set; }
    public DateTime? OrdersToDate { get; set; }
    public bool DryRun { get; set; }
}
