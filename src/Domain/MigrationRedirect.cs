using Nop.Core;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

/// <summary>
/// A redirect row from a captured old Squarespace URL to its new Nop equivalent.
/// </summary>
public class MigrationRedirect : BaseEntity
{
    public int StoreId { get; set; }

    /// <summary>Normalized old Squarespace path, for example 'blog/old-post'.</summary>
    public string SourcePath { get; set; }

    /// <summary>Hash of the source path.</summary>
    public string SourcePathHash { get; set; }

    public string TargetUrl { get; set; }

    /// <summary>RedirectKind value.</summary>
    public int KindId { get; set; }

    /// <summary>Target entity name for entity redirects.</summary>
    public string NopEntityName { get; set; }

    public int NopEntityId { get; set; }

    public int StatusCode { get; set; }

    public bool IsActive { get; set; }

    public int HitCount { get; set; }

    public DateTime? LastHitUtc { get; set; }

    public int RunId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public RedirectKind Kind
    {
        get => (RedirectKind)KindId;
        set => KindId = (int)value;
    }
}
