/*
 * Runs the site step of a migration: it probes the Squarespace API with the configured settings,
 * stores the site info on the shared migration context, and turns denied or unreachable endpoints
 * into warnings or a stopping exception. It then reads advisory entity counts and resolves the
 * site's currency code to a nop currency, creating one if the settings allow it. It also logs
 * selected options whose requirements the site cannot meet. The work is bracketed by the base
 * class's BeginExtractAsync and EndExtractAsync, and it ends by writing a summary message and a
 * success count of one to the step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators
{
    #region Classes

    /// <summary>
    /// Validates the connection, determines the granted permissions, and resolves the source currency.
    /// </summary>
    public class SiteMigrator : EntityMigratorBase
    {
        #region Fields

        /// <summary>
        /// Looks up the site's currency by code and, in CreateCurrency mode outside a dry run,
        /// inserts a new one.
        /// </summary>
        protected readonly ICurrencyService _currencyService;

        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="SiteMigrator"/> class.
        /// </summary>
        /// <param name="services">Migration services.</param>
        /// <param name="currencyService">Currency service.</param>
        public SiteMigrator(MigrationServices services, ICurrencyService currencyService) : base(services)
        {
            _currencyService = currencyService;
        }

        #endregion

        #region Properties

        public override MigrationStepType StepType => MigrationStepType.Site;

        #endregion

        #region Base

        public override Task<int?> CountAsync(MigrationContext context)
        {
            // The step always handles exactly one item, the site itself, so the count is fixed at
            // 1 without any API call; it matches the 1 passed to EndExtractAsync below.
            return Task.FromResult<int?>(1);
        }

        public override async Task ExtractAsync(MigrationContext context)
        {
            await BeginExtractAsync(context);

            var settings = context.Settings;

            //validate the connection and determine the permissions
            var site = await _services.SettingsService.GetSiteInfoAsync(settings, context.StoreId, context.CancellationToken);

            // Stored before any check that can throw, so the probed site info stays on the context
            // even when the run stops below.
            context.Site = site;

            if (!string.IsNullOrEmpty(site.SiteUrl))
            {
                // An empty or null URL leaves the run's existing SiteUrl unchanged.
                context.Run.SiteUrl = site.SiteUrl;
            }

            // The run stops only when nothing was granted and nothing is of unknown status. A
            // single granted or unknown API lets it continue with warnings. For example, with no
            // granted or unknown APIs and one denied entry whose message is "403", the exception
            // lists "<probe path>: 403".
            if (!site.GrantedApis.Any() && !site.UnknownApis.Any())
            {
                // Each denied entry becomes "probe path: server message", where the path depends
                // on ProductsApiVersion, so the exception shows which endpoints refused.
                var denied = string.Join(", ", site.DeniedApis.Select(item =>
                    SquarespaceEndpoints.GetProbe(item.Key, settings.ProductsApiVersion).Path + ": " + item.Value));

                throw new SquarespaceApiException(
                    "No required Squarespace api could be reached with the configured API key. " +
                    "Response: " + denied +
                    "\nCheck that the API key is correct and has at least Site / Export (Read) scope.");
            }

            // Denied APIs reach this loop only when at least one other API was granted or unknown,
            // and each one gets its own warning.
            foreach (var (requirement, message) in site.DeniedApis)
            {
                await WarnAsync(context,
                    "The " + SquarespaceEndpoints.GetProbe(requirement, settings.ProductsApiVersion).Path +
                    " api: " + message + ". " + "It was explicitly denied by the server.", null, null, 0);
            }

            // Unknown APIs are not treated as denied; the warning says the run still uses them.
            foreach (var (requirement, message) in site.UnknownApis)
            {
                await WarnAsync(context,
                    "Could not probe the " + SquarespaceEndpoints.GetProbe(requirement, settings.ProductsApiVersion).Path +
                    " api: " + message + ". " + "Its service is temporarily unavailable, so the run will" +
                    " use that api and any failure will be logged per entity.", null, null, 0);
            }

            // Unreadable site details are logged at Info rather than as a warning, since the run
            // continues without them.
            if (!site.SiteDetailsRead)
            {
                await LogAsync(context, MigrationLogLevel.Info,
                    "The site attribution and currency endpoint could not be read with this api key" +
                    " (Site / Export Read scope) so the Squarespace and source currency details will not be recorded.");
            }

            // A null StorePagesCount prints "not read", keeping it distinct from a real count of
            // 0.
            await LogAsync(context, MigrationLogLevel.Info,
                "Connected to " + (settings.ProductsApiVersion == ProductsApiVersion.V11 ? "Commerce Products & Orders API (v1.1)" : "Site Commerce API (0.x)") + ", pages " +
                (site.StorePagesCount is null ? "not read" : site.StorePagesCount.ToString()) +
                ", site export " + (site.HasSiteExport ? "available" : "not available") +
                ", csv " + (site.HasProductsCsv ? "available" : "not available") +
                ", url mappings " + (site.HasUrlMappings ? "available" : "not available"));

            // Logged only when the Categories step is in the run, CSV categories are enabled, and
            // the site has no products CSV.
            if (MigrationRunService.HasStep(context.Run, MigrationStepType.Categories) && settings.ImportCsvCategories && !site.HasProductsCsv)
            {
                await LogAsync(context, MigrationLogLevel.Info,
                    "CSV categories (X-CSV) will be skipped: the site CSV export is not available.");
            }

            //counts are advisory only, so a failure here never stops the run
            try
            {
                // PreviewMaxPages caps the pages read while counting. Only SquarespaceApiException
                // is caught, so other exceptions still propagate, and on failure Counts is left as
                // it was.
                context.Counts = await _services.SettingsService.GetCountsAsync(settings, site, context.StoreId,
                    SquarespaceMigrationDefaults.PreviewMaxPages, context.CancellationToken);
            }
            catch (SquarespaceApiException exception)
            {
                await WarnAsync(context, "Counts could not be read: " + exception.Message);
            }

            // A null or empty code yields null with no lookup. A lookup that finds nothing also
            // leaves null, and that case is handled below.
            context.SiteCurrency = string.IsNullOrEmpty(site.CurrencyCode)
                ? null
                : await _currencyService.GetCurrencyByCodeAsync(site.CurrencyCode);

            // Only the Orders and Discounts steps are checked here, so an unknown currency leads
            // to the mode handling below only when one of them is in the run.
            var monetaryRunSelected = MigrationRunService.HasStep(context.Run, MigrationStepType.Orders)
                || MigrationRunService.HasStep(context.Run, MigrationStepType.Discounts);

            // An undetermined code only warns, and the later branches are skipped.
            if (string.IsNullOrEmpty(site.CurrencyCode))
            {
                await WarnAsync(context, "The source currency could not be determined from the site.");
            }
            else if (context.SiteCurrency is null && monetaryRunSelected
                && !string.Equals(site.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, System.StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when the code is known, no nop currency matches it, a monetary step
                // is selected, and the code differs case-insensitively from the primary currency's
                // code. For example, "usd" against a primary "USD" never gets here.
                switch (settings.UnknownCurrencyMode)
                {
                    // In a dry run this case does not match and control falls to default, so
                    // nothing is inserted and the primary-currency warning is given instead.
                    case UnknownCurrencyMode.CreateCurrency when !context.IsDryRun:
                        // Created unpublished at rate 1 with 0.01 rounding, so it converts one to
                        // one against the primary currency until its rate is edited.
                        var currency = new Nop.Core.Domain.Directory.Currency
                        {
                            Name = site.CurrencyCode,
                            CurrencyCode = site.CurrencyCode,
                            Rate = 1M,
                            DisplayLocale = string.Empty,
                            CustomFormatting = string.Empty,
                            Published = false,
                            DisplayOrder = 99,
                            CreatedOnUtc = DateTime.UtcNow,
                            UpdatedOnUtc = DateTime.UtcNow,
                            RoundingType = Nop.Core.Domain.Directory.RoundingType.Rounding001
                        };

                        await _currencyService.InsertCurrencyAsync(currency);

                        // The inserted currency becomes SiteCurrency, so the rest of the run uses
                        // it just as if the lookup had found it.
                        context.SiteCurrency = currency;

                        await WarnAsync(context, "The source currency '" + site.CurrencyCode +
                            "' did not exist. A new unpublished currency at exchange rate 1 was created at its 1 : 1 rate.");
                        break;

                    case UnknownCurrencyMode.FailStep:
                        // SiteCurrency stays null here, and the warning tells the user that
                        // monetary data will be skipped.
                        await WarnAsync(context, "The source currency '" + site.CurrencyCode +
                            "' does not exist. Monetary data will be skipped.");
                        break;

                    default:
                        // Covers every mode except FailStep, including CreateCurrency during a dry
                        // run; PrimaryCurrency may be null, which leaves the code blank.
                        await WarnAsync(context, "The source currency '" + site.CurrencyCode +
                            "' does not exist. Monetary data will use the primary currency " + context.PrimaryCurrency?.CurrencyCode);
                        break;
                }
            }
            else if (context.SiteCurrency is not null && context.PrimaryCurrency is not null
                && context.SiteCurrency.Id != context.PrimaryCurrency.Id)
            {
                // A known currency that differs from the primary by Id is reported along with its
                // stored Rate. When both are the same currency, or either one is missing, nothing
                // is logged.
                await WarnAsync(context, "The source currency '" + site.CurrencyCode +
                    "' was converted to the primary currency '" + context.PrimaryCurrency.CurrencyCode +
                    "' using nop's exchange rate for '" + site.CurrencyCode + "' (" + context.SiteCurrency.Rate +
                    "). Your store needs an active exchange rate provider that supports '" +
                    site.CurrencyCode + "'.");
            }

            //report the work that is selected but doomed to skip on this site, since the real
            //reason would otherwise only surface per step after the long import has run.
            var unmetSteps = MigrationSteps.GetSelectableSteps()
                .Where(stepType => MigrationSteps.IsSelectedBySettings(settings, stepType) && !MigrationRunService.HasStep(context.Run, stepType))
                .Select(stepType => new
                {
                    StepType = stepType,
                    Requirements = MigrationSteps.GetRequirements(stepType).Where(requirement => !site.Satisfies(requirement)).ToList()
                })
                .Where(item => item.Requirements.Any())
                .Select(item => item.StepType + " (" + string.Join(" or ", item.Requirements) + ")")
                .ToList();

            // The list holds options that are enabled in the settings but not in the run and that
            // have requirements the site fails, each formatted like "Orders (A or B)".
            if (unmetSteps.Any())
            {
                await LogAsync(context, MigrationLogLevel.Info, "These migration options will be skipped: " +
                    string.Join("; ", unmetSteps));
            }

            // Builds the granted and unknown probe paths for the step summary written after
            // EndExtractAsync.
            var granted = string.Join(", ", site.GrantedApis.Select(requirement =>
                SquarespaceEndpoints.GetProbe(requirement, settings.ProductsApiVersion).Path));

            var unknown = string.Join(", ", site.UnknownApis.Keys.Select(requirement =>
                SquarespaceEndpoints.GetProbe(requirement, settings.ProductsApiVersion).Path));

            // Passes the same single item reported by CountAsync.
            await EndExtractAsync(context, 1);

            // Title falls back to SiteUrl only when it is null, not when it is empty, and the
            // unknown-API part is appended only if there is one.
            context.Step.Message = (site.Title ?? site.SiteUrl) + ", source currency " + (site.CurrencyCode ?? "not determined") +
                ", Squarespace api " + granted +
                (string.IsNullOrEmpty(unknown) ? string.Empty : ", api unknown " + unknown);

            // Set after EndExtractAsync, so the single site item is recorded as succeeded.
            context.Step.Succeeded = 1;
        }

        #endregion
    }

    #endregion
}
