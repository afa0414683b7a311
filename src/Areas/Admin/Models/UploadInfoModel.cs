/*
 * Admin view model describing an uploaded file of some kind: whether it exists, its name, size and
 * upload time, site details, and any error or warnings.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

/// <summary>Represents an uploaded file info model.</summary>
public record UploadInfoModel : BaseNopModel
{
    #region Ctor
    /// <summary>
    /// Both lists start empty, so callers can add to them without null checks.
    /// </summary>
    public UploadInfoModel()
    {
        ItemCounts = [];
        Warnings = [];
    }
    #endregion

    #region Properties
    public int KindId { get; set; }
    public bool Exists { get; set; }
    public string? FileName { get; set; }
    public long SizeBytes { get; set; }
    public DateTime? UploadedOnUtc { get; set; }
    public string? UploadedOn { get; set; }
    public IList<int> ItemCounts { get; set; }
    public string? SiteTitle { get; set; }
    public string? SiteUrl { get; set; }
    public string? Error { get; set; }
    public IList<string> Warnings { get; set; }
    #endregion
}
