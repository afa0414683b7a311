/*
 * Admin view model reporting whether access to one API requirement was granted or is unknown, with
 * a reason.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

public record ConnectionApiModel : BaseNopModel
{
    public int RequirementId { get; set; }

    /// <summary>
    /// This is a plain cast, so an id with no matching member gives an unnamed enum value instead
    /// of throwing.
    /// </summary>
    public StepRequirement Requirement => (StepRequirement)RequirementId;

    public string Name { get; set; }

    public bool Granted { get; set; }

    public bool Unknown { get; set; }

    public string Reason { get; set; }
}
