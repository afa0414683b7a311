/*
 * Holds the data for the plugin's admin dashboard: the target store and store scope, whether the
 * plugin is enabled and configured, a connection test result or its error, the selectable steps
 * with order date filters and a hard-delete option, and the latest run with a nested run search
 * model. The constructor gives Steps and RunSearch non-null starting values.
 */
using Nop.Web.Framework.Models;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

public record DashboardModel : BaseNopModel
{
    public DashboardModel()
    {
        // Steps starts empty rather than null, so code can add to or enumerate it right after
        // construction.
        Steps = [];
        RunSearch = new RunSearchModel();
    }

    // store scope
    public int ActiveStoreScopeConfiguration { get; set; }
    public int TargetStoreId { get; set; }
    public string? TargetStoreName { get; set; }
    public bool ChooseStoreWarning { get; set; }

    // configuration status
    public bool Enabled { get; set; }
    public bool IsConfigured { get; set; }
    public string? SiteUrl { get; set; }

    // connection test
    public ConnectionInfoModel? Connection { get; set; }
    public string? ConnectionError { get; set; }

    // step picker + filters
    public IList<StepSelectionModel> Steps { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Dashboard.OrdersFrom")]
    [UIHint("DateNullable")]
    public DateTime? OrdersFromDate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Dashboard.OrdersTo")]
    [UIHint("DateNullable")]
    public DateTime? OrdersToDate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Run.HardDelete")]
    public bool HardDelete { get; set; }

    // latest run
    public int LatestRunId { get; set; }
    public bool OtherRunExecuting { get; set; }

    public RunSearchModel RunSearch { get; set; }
}
