/*
 * Wraps run rows in the framework's paged list model for grid results.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

public record RunListModel : BasePagedListModel<RunModel>;
