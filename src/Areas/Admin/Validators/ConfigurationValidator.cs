/*
 * Validates the plugin's admin configuration form before its settings are saved, with each failure
 * message loaded from a localization resource. Most rules check a field only when the all-stores
 * scope is being edited (ActiveStoreScopeConfiguration of 0) or when that field's per-store
 * override flag is set. The last four rules have no such condition and apply in every scope.
 * Whether a site URL is accepted comes down to whether the settings service's normalizer can turn
 * it into a non-empty address.
 */
using FluentValidation;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Validators;

/// <summary>
/// Represents a configuration model validator
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    protected static bool IsValidSiteUrl(string url)
    {
        var trimmed = url.Trim();
        if (trimmed.Contains("?") && !trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !string.IsNullOrEmpty(MigrationSettingsService.NormalizeSiteUrl(trimmed));
    }

    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // The site URL is required only once an API key is entered, so a blank key leaves the URL
        // optional.
        RuleFor(model => model.SiteUrl).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.SiteUrl.Required")).When(model => ((model.ActiveStoreScopeConfiguration == 0) || model.SiteUrl_OverrideForStore) && !string.IsNullOrWhiteSpace(model.ApiKey));
        // The not-whitespace condition means IsValidSiteUrl never receives a null or blank value
        // to trim.
        RuleFor(model => model.SiteUrl).Must(IsValidSiteUrl).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.SiteUrl.Invalid")).When(model => !string.IsNullOrWhiteSpace(model.SiteUrl) && ((model.ActiveStoreScopeConfiguration == 0) || model.SiteUrl_OverrideForStore));
        // Both limits come from the plugin defaults, and both ends are allowed.
        RuleFor(model => model.RequestsPerMinute).InclusiveBetween(SquarespaceMigrationDefaults.MinRateLimitPerMinute, SquarespaceMigrationDefaults.HardRateLimitPerMinute).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.RequestsPerMinute.Invalid")).When(model => (model.ActiveStoreScopeConfiguration == 0) || model.RequestsPerMinute_OverrideForStore);
        // Allows 1 to 16 parallel image downloads, inclusive.
        RuleFor(model => model.ImageDownloadParallelism).InclusiveBetween(1, 16).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.ImageDownloadParallelism.Invalid")).When(model => (model.ActiveStoreScopeConfiguration == 0) || model.ImageDownloadParallelism_OverrideForStore);
        RuleFor(model => model.SkipImagesLargerThanMb).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.SkipImagesLargerThanMb.Invalid")).When(model => (model.ActiveStoreScopeConfiguration == 0) || model.SkipImagesLargerThanMb_OverrideForStore);
        RuleFor(model => model.CategoriesParentCategoryId).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.CategoriesParentCategoryId.Invalid")).When(model => (model.ActiveStoreScopeConfiguration == 0) || model.CategoriesParentCategoryId_OverrideForStore);
        // Checked only when the password mode is FixedPasswordFromSetting, so the field may stay
        // blank in other modes.
        RuleFor(model => model.FixedPassword).NotEmpty().MinimumLength(6).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.FixedPassword.Required")).When(model => (model.PasswordModeId == (int)PasswordMode.FixedPasswordFromSetting) && ((model.ActiveStoreScopeConfiguration == 0) || model.FixedPassword_OverrideForStore));
        // The condition requires both dates to be set, which is what lets OrdersFromDate be
        // dereferenced here. Equal from and to dates pass. Only the to-date's override flag
        // decides the per-store case.
        RuleFor(model => model.OrdersToDate).GreaterThanOrEqualTo(model => model.OrdersFromDate!.Value).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.OrderDateRange.Invalid")).When(model => model.OrdersFromDate.HasValue && model.OrdersToDate.HasValue && ((model.ActiveStoreScopeConfiguration == 0) || model.OrdersToDate_OverrideForStore));
        RuleFor(model => model.UrlMappingsText).MaximumLength(SquarespaceMigrationDefaults.MaxUrlMappingsLength).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.UrlMappingsText.TooLong")).When(model => (model.ActiveStoreScopeConfiguration == 0) || model.UrlMappingsText_OverrideForStore);
        RuleFor(model => model.FailOnErrorThresholdPercent).InclusiveBetween(0, 100).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.FailOnErrorThresholdPercent.Invalid")).When(model => (model.ActiveStoreScopeConfiguration == 0) || model.FailOnErrorThresholdPercent_OverrideForStore);
        // This and the following three rules ignore store scope and override flags, so they are
        // checked in every scope.
        RuleFor(model => model.StaleAfterMinutes).InclusiveBetween(1, 60).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.StaleAfterMinutes.Invalid"));
        RuleFor(model => model.StagingRetentionDays).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.StagingRetentionDays.Invalid"));
        // A batch size of 1 to 10000 inclusive is accepted.
        RuleFor(model => model.PasswordRecoveryBatchSize).InclusiveBetween(1, 10000).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.PasswordRecoveryBatchSize.Invalid"));
        // Zero is allowed, so only negative retention values fail.
        RuleFor(model => model.LogRetentionDays).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.SquarespaceMigration.LogRetentionDays.Invalid"));
    }
}
