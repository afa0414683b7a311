using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the migration map search model
/// </summary>
public record MapSearchModel : BaseSearchModel
{
    #region Ctor

    public MapSearchModel()
    {
        AvailableEntityTypes = new List<SelectListItem>();
        AvailableStores = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the entity type identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Map.Search.EntityType")]
    public int EntityTypeId { get; set; }

    /// <summary>
    /// Gets or sets the available entity type identifiers
    /// </summary>
    public IList<SelectListItem> AvailableEntityTypes { get; set; }

    /// <summary>
    /// Gets or sets the store identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Map.Search.Store")]
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the available store identifiers
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }

    /// <summary>
    /// Gets or sets the run identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Map.Search.RunId")]
    public int? RunId { get; set; }

    /// <summary>
    /// Gets or sets the search text
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Map.Search.SearchText")]
    public string SearchText { get; set; }

    #endregion
}
