/*
 * Plain data holders with no behaviour: a stored redirect row, an entity reference with parent id
 * and known flag, and a match result carrying target, status code and kind.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

public class RedirectEntry
{
    public int Id {get;set;}
    public string SourcePath { get; set; }
    public string TargetUrl { get; set; }
    public int StatusCode { get; set; }
    public string NopEntityName { get; set; }
    public int NopEntityId { get; set; }
    /// <summary>
    /// Kind is stored as an integer here, whereas RedirectMatch holds it as RedirectKind.
    /// </summary>
    public int KindId { get; set; }
}

public class RedirectEntity
{
    public string EntityName { get; set; }
    public int EntityId { get; set; }
    public int ParentId { get; set; }
    public bool Known { get; set; }
}

public class RedirectMatch
{
    public int RedirectId { get; set; }
    public string TargetUrl { get; set; }
    public int StatusCode { get; set; }
    public RedirectKind Kind { get; set; }
}
