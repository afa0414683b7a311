/*
 * Admin view model holding the item count for one migration step type, or an error text in its
 * place.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

public record ConnectionCountModel : BaseNopModel
{
    public int StepTypeId { get; set; }

    public string Name { get; set; }

    public int? Count { get; set; }

    public bool AtLeast { get; set; }

    public string Error { get; set; }

    /// <summary>
    /// This is a plain cast from StepTypeId, so out-of-range ids are not rejected.
    /// </summary>
    public MigrationStepType StepType => (MigrationStepType)StepTypeId;
}
