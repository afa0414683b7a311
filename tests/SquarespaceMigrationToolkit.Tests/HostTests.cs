/*
 * Drives a real host through HostFactory from start to finish. Each test starts the host and
 * requests /Admin through its Browser client. It then checks the outcome with raw SQL through
 * Query against the host's SQLite database, and with services resolved inside WithScopeAsync. The
 * tests cover install on a fresh database and a second start over the same file. They also cover
 * the update and uninstall form posts, the admin links reaching their controllers as recorded in
 * Reached, where the debug log file is written, and one pass of the schedule-task host.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Domain.Common;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Web.Host;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 2: the host starts, installs, uninstalls and updates the plug-in, shows its menu and runs its task.</summary>
public class HostTests
{
    /// <summary>
    /// These are the plug-in's six tables. Install must create each one, with at least one index
    /// whose name contains the table name, and uninstall must drop all of them.
    /// </summary>
    private static readonly string[] PluginTables =
    [
        "SquarespaceMigrationRun", "SquarespaceMigrationStep", "SquarespaceMigrationStaging",
        "SquarespaceMigrationMap", "SquarespaceMigrationRedirect", "SquarespaceMigrationLog"
    ];

    /// <summary>
    /// Lists the names of sqlite_master entries of one kind by splicing type into the SQL. The
    /// callers only pass the literals "table" and "index", and the first column of each row is the
    /// entry's name.
    /// </summary>
    private static List<string> Names(HostFactory host, string type) =>
        host.Query($"select name from sqlite_master where type = '{type}'").Select(r => (string)r[0]).ToList();

    [Fact]
    public async Task FirstStartInstallsThePluginAndTheNextStartKeepsIt()
    {
        // Declared outside the first using block so the second host can reopen the same database
        // file after the first one is disposed.
        string databasePath;
        using (var host = new HostFactory())
        {
            databasePath = host.DatabasePath;
            // Requesting /Admin starts the host, and the configure anchor on the page shows that
            // the plug-in is installed.
            var admin = await host.Browser().GetStringAsync("/Admin");
            Assert.Contains("id=\"configure\"", admin);

            // Settings are loaded through ISettingService inside a scope, so the install defaults
            // are read back the way the plug-in loads them: 240 requests per minute and version
            // 100.
            var settings = await host.WithScopeAsync(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<SquarespaceMigrationSettings>());
            Assert.Equal(240, settings.RequestsPerMinute);
            Assert.Equal(100, settings.Version);
            // Single fails if install left no watchdog row or added more than one.
            Assert.Single(host.Query("select Type from ScheduleTask where Type like '%MigrationWatchdogTask%'"));
            Assert.NotEmpty(host.Query("select Id from LocaleStringResource where ResourceName like 'plugins.melvevo.squarespacemigrationtoolkit.%'"));
            Assert.All(PluginTables, table => Assert.Contains(table, Names(host, "table")));
            var indexes = Names(host, "index");
            Assert.All(PluginTables, table => Assert.Contains(indexes, index => index.Contains(table)));

            // Changes a stored setting by hand so that the restart below can show a second start
            // keeps existing values and does not write the defaults again.
            host.Query("update Setting set Value = '99' where Name = 'squarespacemigrationsettings.requestsperminute'");
        }

        // Same file path, so this host starts over an already installed plug-in. The setting must
        // still read 99 and the watchdog task must not be duplicated.
        using (var again = new HostFactory(databasePath))
        {
            await again.Browser().GetStringAsync("/Admin");
            Assert.Equal("99", again.Query("select Value from Setting where Name = 'squarespacemigrationsettings.requestsperminute'").Single()[0]);
            Assert.Single(again.Query("select Id from ScheduleTask where Type like '%MigrationWatchdogTask%'"));
        }
    }

    [Fact]
    public async Task UpdateKeepsTheDataAndUninstallRemovesEverything()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await browser.GetStringAsync("/Admin");
        // Counts every resource before one plug-in resource is deleted. The update must restore
        // exactly the missing row and add no extra rows, or the counts will not match.
        var resources = host.Query("select count(*) from LocaleStringResource").Single()[0];
        host.Query("delete from LocaleStringResource where Id = (select min(Id) from LocaleStringResource where ResourceName like 'plugins.%')");
        // A value the user changed, which the update must leave as False rather than reset.
        host.Query("update Setting set Value = 'False' where Name = 'squarespacemigrationsettings.importtags'");

        // The update action takes an empty form post and answers with a redirect.
        var update = await HostFactory.PostFormAsync(browser, "/Admin/Plugin/update", []);
        Assert.Equal(System.Net.HttpStatusCode.Redirect, update.StatusCode);
        Assert.Equal(resources, host.Query("select count(*) from LocaleStringResource").Single()[0]);
        Assert.Equal("False", host.Query("select Value from Setting where Name = 'squarespacemigrationsettings.importtags'").Single()[0]);

        // Adds a customer attribute under the plug-in's password-recovery key so uninstall can be
        // checked for removing every GenericAttribute whose key starts with Squarespace. The
        // returned 0 only gives WithScopeAsync a result.
        await host.WithScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IRepository<GenericAttribute>>().InsertAsync(new GenericAttribute
                { EntityId = 1, KeyGroup = "Customer", Key = SquarespaceMigrationDefaults.PasswordRecoveryPendingAttribute, Value = "true", StoreId = 0 });
            return 0;
        });

        // Uploads a one-product CSV so the upload folder under the app base directory holds a file
        // that uninstall must delete.
        await HostFactory.UploadAsync(browser, "UploadProductsCsv", "productsCsvFile", "products.csv",
            "Action Product ID,Variant ID,Product Type,Product Name,SKU,Price\np1,v1,PHYSICAL,Fern,F-1,10.00\n");
        var uploads = Path.Combine(AppContext.BaseDirectory, SquarespaceMigrationDefaults.UploadFolder);
        Assert.NotEmpty(Directory.GetFiles(uploads, "*", SearchOption.AllDirectories));

        // After uninstall, every trace of the plug-in is checked in turn: settings, task,
        // resources, attributes, tables and uploaded files. The admin page must then offer the
        // install action again.
        var uninstall = await HostFactory.PostFormAsync(browser, "/Admin/Plugin/uninstall", []);
        Assert.Equal(System.Net.HttpStatusCode.Redirect, uninstall.StatusCode);
        Assert.Empty(host.Query("select Id from Setting where Name like 'squarespacemigrationsettings.%'"));
        Assert.Empty(host.Query("select Id from ScheduleTask where Type like '%MigrationWatchdogTask%'"));
        Assert.Empty(host.Query("select Id from LocaleStringResource where ResourceName like 'plugins.melvevo.squarespacemigrationtoolkit.%'"));
        Assert.Empty(host.Query("select Id from GenericAttribute where Key like 'Squarespace.%'"));
        Assert.All(PluginTables, table => Assert.DoesNotContain(table, Names(host, "table")));
        // The folder may be removed or left empty. Both pass, because a missing folder is treated
        // as an empty list.
        Assert.Empty(Directory.Exists(uploads) ? Directory.GetFiles(uploads, "*", SearchOption.AllDirectories) : []);
        Assert.Contains("/Admin/Plugin/install", await browser.GetStringAsync("/Admin"));
    }

    [Fact]
    public async Task AdminMenuAndConfigurationLinkReachTheirControllers()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        var admin = await browser.GetStringAsync("/Admin");
        // Collects every href on the admin page, in document order.
        var links = Regex.Matches(admin, "href=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();

        var expected = new Dictionary<string, (string Controller, string Action)>
        {
            ["configure"] = ("SquarespaceMigrationSettings", "Configure"),
            ["dashboard"] = ("SquarespaceMigrationRun", "Index"),
            ["migration"] = ("SquarespaceMigrationMap", "List"),
            ["redirects"] = ("SquarespaceMigrationRedirect", "List"),
            ["logs"] = ("SquarespaceMigrationLog", "List")
        };
        // Six links lead to five expected targets, so exactly one target must be reached by two
        // links.
        Assert.Equal(6, links.Count);
        foreach (var link in links)
            await browser.GetAsync(link);
        var reached = host.Reached.Select(r => (r.Controller, r.Action)).ToList();
        Assert.All(expected.Values, target => Assert.Contains(target, reached));
        // The configure target is the one reached twice, once from the plug-in list and once from
        // the menu entries.
        Assert.Equal(2, reached.Count(r => r == expected["configure"]));
    }

    [Fact]
    public async Task DebugLogFileIsWrittenUnderTheHostFolder()
    {
        using var host = new HostFactory();
        await host.Browser().GetStringAsync("/Admin");
        // Constructed directly, outside the container. The host must already be started because
        // the file path is resolved through EngineContext.Current.
        var logger = new ZENDATRALogger(true);
        await logger.LogMessageAsync("debug line for the test");

        var file = logger.GetLogFilePath();
        // The file must sit directly in PluginLog.DirectoryPath as mapped by the nop file
        // provider, and that folder must lie under the host's content root.
        Assert.Equal(EngineContext.Current.Resolve<INopFileProvider>().MapPath(PluginLog.DirectoryPath), Path.GetDirectoryName(file));
        Assert.StartsWith(host.Services.GetRequiredService<IHostEnvironment>().ContentRootPath, file);
        Assert.Contains("debug line for the test", await File.ReadAllTextAsync(file));
    }

    [Fact]
    public async Task HostRunsTheWatchdogScheduleTask()
    {
        using var host = new HostFactory();
        await host.Browser().GetStringAsync("/Admin");
        // Picks the single ScheduleTaskHost among the registered hosted services and drives it by
        // hand, so the test does not depend on when it would run by itself.
        var tasks = host.Services.GetServices<IHostedService>().OfType<ScheduleTaskHost>().Single();

        await tasks.RunDueTasksAsync();

        // Both start and success times must be filled in. This shows the watchdog task was due on
        // a fresh install and completed.
        var row = host.Query("select LastStartUtc, LastSuccessUtc from ScheduleTask where Type like '%MigrationWatchdogTask%'").Single();
        Assert.NotEqual(DBNull.Value, row[0]);
        Assert.NotEqual(DBNull.Value, row[1]);
    }
}
