/*
 * Collects the filters for the redirect grid, together with a single path to test and a flag shown
 * on the page. The store and kind filters come with their own dropdown option lists.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models
{
    public record RedirectSearchModel : BaseSearchModel
    {
        /// <summary>
        /// Both option lists start empty, so views can enumerate them before any choices are added.
        /// </summary>
        public RedirectSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableKinds = new List<SelectListItem>();
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Search.Store")]
        public int StoreId { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Search.Kind")]
        public int KindId { get; set; }

        public IList<SelectListItem> AvailableKinds { get; set; }

        /// <summary>
        /// Nullable, so a missing run filter stays distinct from a run id of zero.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Search.RunId")]
        public int? RunId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Search.SearchText")]
        public string SearchText { get; set; }

        /// <summary>
        /// Input for testing one path, kept apart from the grid filters above.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Test.Path")]
        public string TestPath { get; set; }

        public bool RedirectsEnabled { get; set; }
    }
}
