// Stand-in of the nopCommerce web host: opens the database, registers the stand-in services, loads the plug-in
// (its INopStartup classes, controllers, views, routes, schedule task) and installs it on the first start.
using System.Reflection;
using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Host;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = "wwwroot" });
Directory.CreateDirectory(builder.Environment.WebRootPath);

// 1. the database
var dbPath = builder.Configuration["Database"] ?? Path.Combine(AppContext.BaseDirectory, "App_Data", "nopCommerce.sqlite");
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
DataSettingsManager.ConnectionString = $"Data Source={dbPath};Default Timeout=60";
var pluginAssembly = typeof(SquarespaceMigrationPlugin).Assembly;
var nopAssembly = typeof(BaseEntity).Assembly;

// 2. the stand-in services, then the plug-in's startups, MVC and views
var services = builder.Services;
services.AddHttpContextAccessor();
services.AddHttpClient();
// Data is kept in one SQLite file, a database that nopCommerce's own data providers do not offer,
// since they serve SQL Server, MySQL and PostgreSQL.
services.AddSingleton<INopDataProvider, SqliteNopDataProvider>();
services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
services.AddSingleton<ILocker, Locker>();
HostServices.AddNopServices(services, nopAssembly, pluginAssembly);
HostServices.AddSettings(services);
services.AddFluentMigratorCore().ConfigureRunner(runner => runner
    .AddSQLite()
    .WithGlobalConnectionString(DataSettingsManager.ConnectionString)
    .ScanIn(typeof(HostSchemaMigration).Assembly, pluginAssembly).For.Migrations());
services.AddScoped<SquarespaceMigrationPlugin>();
services.AddSingleton<PluginManager>();
services.AddHostedService<ScheduleTaskHost>();

var startups = TypeFinder.FindClassesOfType<INopStartup>()
    .Select(type => (INopStartup)Activator.CreateInstance(type))
    .OrderBy(startup => startup.Order)
    .ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
services.AddControllersWithViews(options => options.ModelBinderProviders.Insert(0, new NopModelBinderProvider()))
    .AddApplicationPart(pluginAssembly)
    .AddRazorRuntimeCompilation();
services.Configure<MvcRazorRuntimeCompilationOptions>(options =>
    options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));
HostServices.AddWebFramework(services);

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

await using (var scope = app.Services.CreateAsyncScope())
{
    await scope.ServiceProvider.GetRequiredService<IStaticCacheManager>().ClearAsync();
    scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp(HostSchemaMigration.HostVersion);
    await HostSeeder.SeedAsync(scope.ServiceProvider);
}

// 3. install the plug-in on the first start
var pluginManager = app.Services.GetRequiredService<PluginManager>();
// The plug-in installs itself on the first start. In nopCommerce a plug-in is installed only when
// an administrator chooses to install it in the admin area.
if (!await pluginManager.IsInstalledAsync())
    await pluginManager.InstallAsync();

foreach (var startup in startups)
    startup.Configure(app);

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(app.Environment.WebRootPath) });
app.UseRouting();

// 4. routes: every IRouteProvider's, then the admin area's default route
app.MapGet("/Admin", AdminPage.RenderAsync);
app.MapPost("/Admin/Plugin/{action}", AdminPage.PluginActionAsync);
foreach (var provider in TypeFinder.FindClassesOfType<IRouteProvider>()
             .Select(type => (IRouteProvider)Activator.CreateInstance(type))
             .OrderByDescending(provider => provider.Priority))
    provider.RegisterRoutes(app);
app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action=Index}/{id?}");

app.Run();

public partial class Program
{
}
