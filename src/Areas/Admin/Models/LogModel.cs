/*
 * View models for an admin log screen. LogModel describes one log row, LogSearchModel carries the
 * filter form's values plus the option lists for its dropdowns, and LogListModel is the paged
 * result holding LogModel rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// The step type, log level and entity type each come as an integer Id plus a text property.
    /// Only the text property has a display name attribute, so only it carries a localized label.
    /// </summary>
    public record LogModel : BaseNopEntityModel
    {
        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.RunId")]
        public int RunId { get; set; }

        public int StepTypeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.StepType")]
        public string StepType { get; set; }

        public int LogLevelId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.LogLevel")]
        public string LogLevel { get; set; }

        public int EntityTypeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.EntityType")]
        public string EntityType { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.SourceKey")]
        public string SourceKey { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.NopEntityId")]
        public int NopEntityId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.Message")]
        public string Message { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.Details")]
        public string Details { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }

    public record LogSearchModel : BaseSearchModel
    {
        #region Ctor

        /// <summary>
        /// The three option lists start empty rather than null, so code that adds items or
        /// enumerates them does not need a null check first.
        /// </summary>
        public LogSearchModel()
        {
            AvailableStepTypes = [];
            AvailableLogLevels = [];
            AvailableEntityTypes = [];
        }

        #endregion

        #region Properties

        /// <summary>
        /// The date bounds are nullable so the form can leave either one blank. The DateNullable
        /// hint picks the editor template for nullable dates.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// RunId is nullable like the dates, so an empty field binds to null rather than zero.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.Search.RunId")]
        [UIHint("Int32Nullable")]
        public int? RunId { get; set; }

        /// <summary>
        /// The filter Ids are plain ints paired with their option lists, so a selected option binds
        /// into the matching Id. Each Id defaults to zero when nothing is chosen.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.Search.StepType")]
        public int StepTypeId { get; set; }
        public IList<SelectListItem> AvailableStepTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }
        public IList<SelectListItem> AvailableLogLevels { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.Search.EntityType")]
        public int EntityTypeId { get; set; }
        public IList<SelectListItem> AvailableEntityTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Log.Search.SearchText")]
        public string SearchText { get; set; }

        #endregion
    }

    /// <summary>
    /// Closes the generic paged list type over LogModel, so each page it carries holds LogModel
    /// rows.
    /// </summary>
    public record LogListModel : BasePagedListModel<LogModel>
    {
    }
}
