/*
 * Carries everything the admin run-progress view shows about one migration run: status and mode as
 * both id and display text, the target site and store, timestamps and elapsed time, flags for the
 * run's state and for which actions the view may offer, and the nested step, recent-log and
 * top-error lists. The constructor starts the three lists empty, so the view can enumerate them
 * without null checks.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

/// <summary>Represents the progress of one migration run.</summary>
public record RunProgressModel : BaseNopEntityModel
{
    public RunProgressModel()
    {
        Steps = [];
        LastLogs = [];
        TopErrors = [];
    }

    public int StatusId { get; set; }
    public string Status { get; set; }

    public int ModeId { get; set; }
    public string Mode { get; set; }

    public string SiteUrl { get; set; }
    public string StoreName { get; set; }
    public string CurrentStep { get; set; }

    /// <summary>
    /// Dates and elapsed time are held as strings, so any formatting has to happen before the model
    /// is filled.
    /// </summary>
    public string CreatedOn { get; set; }
    public string StartedOn { get; set; }
    public string FinishedOn { get; set; }
    public string Elapsed { get; set; }

    public string LastError { get; set; }

    public bool IsStale { get; set; }
    public bool IsFinal { get; set; }
    public bool PauseRequested { get; set; }
    public bool CancelRequested { get; set; }

    public bool CanPause { get; set; }
    public bool CanResume { get; set; }
    public bool CanCancel { get; set; }
    public bool CanUndo { get; set; }
    public bool CanDelete { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Run.HardDelete")]
    public bool HardDelete { get; set; }

    public string SummaryJson { get; set; }
    public int StagingRows { get; set; }

    public IList<StepProgressModel> Steps { get; set; }
    public IList<LogLineModel> LastLogs { get; set; }
    public IList<TopErrorModel> TopErrors { get; set; }
}
