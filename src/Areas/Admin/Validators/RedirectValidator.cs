/*
 * Validates a redirect model before it is saved, with every check built in the constructor as
 * FluentValidation rules and messages loaded from localized resources. The source path must be
 * present, start with '/', not reduce to the root, not hit a reserved route and not repeat another
 * redirect in the same store. The target URL is needed only when no entity is being followed, and
 * it may not point back to the source. The status code is limited to three values.
 */
using System;
using FluentValidation;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Validators;

/// <summary>
/// Represents a validator for <see cref="RedirectModel"/>
/// </summary>
public class RedirectValidator : BaseNopValidator<RedirectModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RedirectValidator"/>
    /// </summary>
    /// <param name="localizationService">Localization service</param>
    /// <param name="redirectService">Redirect service</param>
    public RedirectValidator(ILocalizationService localizationService, MigrationRedirectService redirectService)
    {
        RuleFor(model => model.SourcePath)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.ContentManagement.Redirects.Fields.SourcePath.Required"));

        // The 'When' guard keeps Trim from running on a null or blank path, which the NotEmpty
        // rule reports on its own.
        RuleFor(model => model.SourcePath)
            .Must(path => path.Trim().StartsWith('/') && MigrationRedirectService.NormalizePath(path) != "/")
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.SquarespaceMigration.Redirects.Validation.SourceAbsolute"))
            .When(model => !string.IsNullOrWhiteSpace(model.SourcePath));

        // The normalized path is split into non-empty segments, so "/a//b/" gives "a" and "b", and
        // those segments are passed to IsNopRoute.
        RuleFor(model => model.SourcePath)
            .Must(path => !redirectService.IsNopRoute(MigrationRedirectService.NormalizePath(path).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries)))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.SquarespaceMigration.Redirects.Validation.SourceReserved"))
            .When(model => !string.IsNullOrWhiteSpace(model.SourcePath) && model.SourcePath.Trim().StartsWith('/'));

        // The model's own Id is passed so that editing an existing redirect does not count it as
        // its own duplicate.
        RuleFor(model => model.SourcePath)
            .MustAwait(async (model, path) => !await redirectService.PathExistsAsync(model.StoreId, path, model.Id))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.SquarespaceMigration.Redirects.Validation.DuplicateSource"))
            .When(model => !string.IsNullOrWhiteSpace(model.SourcePath));

        // A target is optional only when FollowEntity is set and NopEntityId is non-zero.
        RuleFor(model => model.TargetUrl)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.SquarespaceMigration.Redirects.Validation.TargetRequiredManual"))
            .When(model => !model.FollowEntity || model.NopEntityId == 0);

        // Both sides are normalized and compared without regard to case. An absolute URI counts as
        // off-site only if it does not start with '/', because on Unix .NET parses "/path" as an
        // absolute file URI.
        RuleFor(model => model.TargetUrl)
            .Must((model, target) =>
                !string.Equals(MigrationRedirectService.NormalizePath(target), MigrationRedirectService.NormalizePath(model.SourcePath), StringComparison.OrdinalIgnoreCase)
                || (Uri.TryCreate(target.Trim(), UriKind.Absolute, out _) && !target.Trim().StartsWith('/')))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.SquarespaceMigration.Redirects.Validation.NoSelfRedirect"))
            .When(model => !string.IsNullOrWhiteSpace(model.TargetUrl) && !string.IsNullOrWhiteSpace(model.SourcePath));

        // Only 0, 301 and 302 pass this check.
        RuleFor(model => model.StatusCode)
            .Must(code => code == 0 || code == 301 || code == 302)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.SquarespaceMigration.Redirects.Validation.StatusCode"));
    }
}
