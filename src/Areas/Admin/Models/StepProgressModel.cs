using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

/// <summary>Represents the progress of one step of a migration run.</summary>
public record StepProgressModel : BaseNopModel
{
    public int StepTypeId { get; set; }
    public string Name { get; set; }

    public int StatusId { get; set; }
    public string Status { get; set; }

    /// <summary>Null when the step's count is not known.</summary>
    public int? Expected { get; set; }
    public int Extracted { get; set; }
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public int Percent { get; set; }

    public string Message { get; set; }
    public string LastError { get; set; }
}
