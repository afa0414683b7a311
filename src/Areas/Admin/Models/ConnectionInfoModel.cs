/*
 * Admin view model summing up one connection check. It holds the site details and whether the
 * site's currency exists in nop, next to nop's primary currency. It also carries API requirement
 * results, uploads, URL mapping rule count, per-step counts, warnings and the time of the check.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;

public record ConnectionInfoModel : BaseNopModel
{
    public bool Success { get; set; }

    public string Error { get; set; }

    public string SiteTitle { get; set; }

    public string SiteUrl { get; set; }

    public string Language { get; set; }

    public string TimeZone { get; set; }

    public string CurrencyCode { get; set; }

    public string NopPrimaryCurrencyCode { get; set; }

    public bool CurrencyExistsInNop { get; set; }

    public string ProductsApiVersion { get; set; }

    public bool SiteDetailsRead { get; set; }

    public IList<ConnectionApiModel> Apis { get; set; }

    /// <summary>
    /// These are plain ints, not StepRequirement values, so they match
    /// ConnectionApiModel.RequirementId directly.
    /// </summary>
    public IList<int> SatisfiedRequirementIds { get; set; }

    public IList<UploadInfoModel> Uploads { get; set; }

    public int UrlMappingRules { get; set; }

    public IList<ConnectionCountModel> Counts { get; set; }

    public IList<string> Warnings { get; set; }

    public DateTime CheckedOnUtc { get; set; }
    /// <summary>
    /// Each collection expression creates a fresh empty list, so a new model exposes no null
    /// collections to views.
    /// </summary>
    public ConnectionInfoModel()
    {
        Apis = [];
        SatisfiedRequirementIds = [];
        Uploads = [];
        Counts = [];
        Warnings = [];
    }
}
