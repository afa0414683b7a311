/*
 * Describes one row of the step picker: a step type id, its name and description, whether it is
 * selected, an optional expected count with an AtLeast flag, and whether it is disabled and why.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

public record StepSelectionModel : BaseNopModel
{
    public int StepTypeId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool Selected { get; set; }
    public int? Expected { get; set; }
    public bool AtLeast { get; set; }
    public bool Disabled { get; set; }
    public string? DisabledReason { get; set; }
}
