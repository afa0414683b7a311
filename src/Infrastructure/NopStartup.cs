/*
 * Registers the plugin's services with the dependency-injection container at application startup.
 * The registrations include two typed HTTP clients that go through the proxy extension, the
 * migration engine with its data services and helpers, ten entity migrators behind one interface,
 * a logger and two model validators. Most services are scoped, so each request or scope gets its
 * own instance; the job runner is the one singleton. Configure adds no middleware, and Order sets
 * where this startup runs relative to other startup classes.
 */
using FluentValidation;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Validators;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Infrastructure
{
    /// <summary>
    /// Represents object for the configuring services on application startup
    /// </summary>
    public class NopStartup : INopStartup
    {
        /// <summary>
        /// Add and configure any of the middleware
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="configuration">Configuration of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // HTTP clients injected by the migration plugin.
            services.AddHttpClient<SquarespaceClient>().WithProxy();
            // A typed client is created through the HTTP client factory, which supplies its
            // HttpClient; each resolution gives a new instance.
            services.AddHttpClient<SquarespaceFileDownloader>().WithProxy();

            // Engine + per-entity migrators.
            services.AddScoped<SquarespacePagedReader>();
            // Scoped services share one instance within a scope, such as a single web request, and
            // are disposed when that scope ends.
            services.AddScoped<UploadedFileService>();
            services.AddScoped<ContentImageService>();
            services.AddScoped<MigrationSettingsService>();
            services.AddScoped<MigrationRunService>();
            services.AddScoped<MigrationStagingService>();
            services.AddScoped<MigrationMapService>();
            services.AddScoped<MigrationLogService>();
            services.AddScoped<MigrationRedirectService>();
            services.AddScoped<MigrationUndoService>();
            services.AddScoped<MigrationClearService>();
            services.AddScoped<AddressHelper>();
            services.AddScoped<MenuHelper>();
            services.AddScoped<SlugHelper>();
            services.AddScoped<WeightHelper>();
            services.AddScoped<DimensionHelper>();
            // Because the job runner is a singleton, it lives for the whole application. Any
            // scoped service it needs has to come from a scope it creates itself; taking one
            // through its constructor would hold a single instance for the application's lifetime.
            services.AddSingleton<MigrationJobRunner>();
            services.AddScoped<MigrationServices>();
            services.AddScoped<MigrationEngine>();
            // Ten migrators are registered under the same interface. Resolving
            // IEnumerable<IEntityMigrator> returns all of them in registration order, from
            // SiteMigrator to RedirectMigrator. Resolving a single IEntityMigrator returns only
            // the last one registered, RedirectMigrator.
            services.AddScoped<IEntityMigrator, SiteMigrator>();
            services.AddScoped<IEntityMigrator, CategoryMigrator>();
            services.AddScoped<IEntityMigrator, ProductMigrator>();
            services.AddScoped<IEntityMigrator, InventoryMigrator>();
            services.AddScoped<IEntityMigrator, CustomerMigrator>();
            services.AddScoped<IEntityMigrator, DiscountMigrator>();
            services.AddScoped<IEntityMigrator, OrderMigrator>();
            services.AddScoped<IEntityMigrator, PageMigrator>();
            services.AddScoped<IEntityMigrator, PostMigrator>();
            services.AddScoped<IEntityMigrator, RedirectMigrator>();
            // Registered outside the migrator list, so it is not included when the migrators are
            // enumerated.
            services.AddScoped<PasswordRecoveryService>();

            // Plugin Logger.
            services.AddScoped<ZENDATRALogger>(sp => new ZENDATRALogger(true));


            // Validators.
            services.AddTransient<IValidator<ConfigurationModel>, ConfigurationValidator>();
            // Validators are transient, so each resolution builds a new instance; each binds one
            // model type to its validator class.
            services.AddTransient<IValidator<RedirectModel>, RedirectValidator>();
        }

        /// <summary>
        /// Configure the using of added middleware
        /// </summary>
        /// <param name="application">Builder for configuring an application's request pipeline</param>
        public void Configure(IApplicationBuilder application)
        {
        }

        /// <summary>
        /// Gets order of this startup configuration implementation
        /// </summary>
        public int Order => 3000;
    }
}
