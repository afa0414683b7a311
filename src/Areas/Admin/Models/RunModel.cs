/*
 * Holds display data for one run. Mode and status each appear twice, as a numeric id and a text
 * label.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

public record RunModel : BaseNopEntityModel
{
    public int ModeId { get; set; }
    public string Mode { get; set; }

    public int StatusId { get; set; }
    public string Status { get; set; }

    public string StoreName { get; set; }
    public string SiteUrl { get; set; }

    public DateTime CreatedOn { get; set; }
    /// <summary>
    /// Nullable, so a run can have no start or finish time recorded.
    /// </summary>
    public DateTime? StartedOn { get; set; }
    public DateTime? FinishedOn { get; set; }

    public string StepsSummary { get; set; }
    public string MachineName { get; set; }

    /// <summary>
    /// Per-row flags that tell the view which actions to offer.
    /// </summary>
    public bool CanUndo { get; set; }
    public bool CanDelete { get; set; }
}
