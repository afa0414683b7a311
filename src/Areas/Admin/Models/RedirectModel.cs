/*
 * Carries one redirect rule between the admin views and the code that maps it, pairing values for
 * editing with display text and dropdown choices. Numeric fields such as StoreId and KindId sit
 * beside readable strings such as StoreName and Kind, and dropdown-backed values have a
 * SelectListItem list supplying their options. Labels come from the resource keys in the
 * NopResourceDisplayName attributes.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models
{
    public record RedirectModel : BaseNopEntityModel
    {
        /// <summary>
        /// Starts both option lists empty rather than null, so a view can enumerate them even when
        /// no choices were added.
        /// </summary>
        public RedirectModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableStatusCodes = new List<SelectListItem>();
        }

        /// <summary>
        /// The store the rule belongs to, with AvailableStores offering the choices and StoreName
        /// the text shown in lists.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.StoreId")]
        public int StoreId { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }

        public string StoreName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.SourcePath")]
        public string SourcePath { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.TargetUrl")]
        public string TargetUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.CurrentTarget")]
        public string CurrentTarget { get; set; }

        /// <summary>
        /// Held as an integer for form binding, while Kind carries the readable name for display.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.Kind")]
        public int KindId { get; set; }

        public string Kind { get; set; }

        /// <summary>
        /// The name is for display, and NopEntityId identifies the same linked entity by number.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.NopEntity")]
        public string NopEntityName { get; set; }

        public int NopEntityId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.FollowEntity")]
        public bool FollowEntity { get; set; }

        /// <summary>
        /// A plain int, with AvailableStatusCodes listing the values the form offers.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.StatusCode")]
        public int StatusCode { get; set; }

        public IList<SelectListItem> AvailableStatusCodes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.IsActive")]
        public bool IsActive { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.HitCount")]
        public int HitCount { get; set; }

        /// <summary>
        /// Nullable so a row with no recorded hit can leave it unset, unlike CreatedOn, which
        /// always holds a value.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.LastHit")]
        public DateTime? LastHit { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.RunId")]
        public int RunId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Redirects.Fields.CreatedOn")]
        public DateTime CreatedOn { get; set; }
    }
}
