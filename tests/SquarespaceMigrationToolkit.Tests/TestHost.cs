/*
 * Runs two hosts for the tests: the Squarespace API served from sample data on a loopback port,
 * started once and shared, and the nopCommerce site in-process over a new SQLite file for each
 * HostFactory. Each HostFactory first forces the API to start, which sets SQUARESPACE_API_URL
 * before the site is built. Helpers then reach the site as a browser would, by scraping forms out
 * of HTML, posting them and polling run status, or read its state through a service scope or plain
 * SQL. Test parallelization is off for the assembly, so the shared upload folder, data copy and
 * environment variable are only ever used by one test at a time.
 */
extern alias StandIn;

using System.Collections.Concurrent;
using System.Text;
using System.Net.Http.Headers;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Nop.Services.Configuration;
using Xunit;
using Microsoft.Extensions.DependencyInjection;
using StandIn::Squarespace.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>The Squarespace API stand-in on a loopback port, shared by all tests; it pages lists by two items.</summary>
public static class ApiStandIn
{
    public const string Key = "test-key";
    /// <summary>
    /// The first read of Url runs Start; Lazy's default thread-safe mode runs it only once, however
    /// many hosts ask.
    /// </summary>
    private static readonly Lazy<string> _url = new(Start);

    public static string Url => _url.Value;

    public static string DataFolder { get; } = Path.Combine(AppContext.BaseDirectory, "sample-data");

    private static string Start()
    {
        // The API works on a copy in the output folder, so nothing it does touches the source
        // files.
        CopyFolder(FindSampleData(), DataFolder);
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system pick a free port; the real address is read back from
        // the server once it has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        new SquarespaceApi(new StandInOptions { DataFolder = DataFolder, Key = Key, PageSize = 2 }).Map(app);
        // Waits synchronously because the Lazy factory cannot be async.
        app.StartAsync().GetAwaiter().GetResult();
        // Addresses carry no trailing slash, so one is appended for relative API paths.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
        Environment.SetEnvironmentVariable("SQUARESPACE_API_URL", url);
        return url;
    }

    /// <summary>
    /// CallerFilePath is filled in at compile time with this source file's path, so the data is
    /// found two folders above it in the source tree, not in the output folder.
    /// </summary>
    private static string FindSampleData([CallerFilePath] string thisFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", "..", "stubs", "Squarespace", "data"));

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwrites files copied by earlier runs, resetting the data to the source.
            File.Copy(file, target, true);
        }
    }
}

/// <summary>The nopCommerce host stand-in, in-process, on a fresh SQLite file.</summary>
public class HostFactory : WebApplicationFactory<Program>
{
    public HostFactory(string databasePath = null)
    {
        // Reading Url starts the API before this host is built.
        _ = ApiStandIn.Url;
        // A new GUID folder per host gives every test an empty database.
        DatabasePath = databasePath ?? Path.Combine(Path.GetTempPath(), "sqmt-tests", Guid.NewGuid().ToString("N"), "nop.sqlite");

        // a fresh store has no uploaded files: the uploads of earlier tests' hosts stay in the shared content root
        var uploads = Path.Combine(AppContext.BaseDirectory, SquarespaceMigrationDefaults.UploadFolder);
        // Only a host on a new database clears them; a host given an existing database path keeps
        // the files that belong with it.
        if (databasePath == null && Directory.Exists(uploads))
            Directory.Delete(uploads, true);
    }

    public string DatabasePath { get; }

    /// <summary>The controller and action that each request of this host reached.</summary>
    public ConcurrentQueue<(string Path, string Controller, string Action)> Reached { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The output directory is the content root, which is where the upload folder lives.
        builder.UseContentRoot(AppContext.BaseDirectory);
        builder.UseSetting("Database", DatabasePath);
        builder.UseSetting("ScheduleTasks:PollSeconds", "3600");
        // The filter is added as a service so its middleware is placed ahead of the app's own
        // pipeline.
        builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(new RecordEndpoint(Reached)));
    }

    /// <summary>A scope of the host's services, to read what the jobs wrote.</summary>
    public async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> read)
    {
        // Each call gets its own scope, disposed once read has finished, so scoped services never
        // outlive it.
        await using var scope = Services.CreateAsyncScope();
        return await read(scope.ServiceProvider);
    }

    /// <summary>Rows of a plain SQL query on the host's database.</summary>
    public List<object[]> Query(string sql)
    {
        // A separate connection per query on the database file, bypassing the site's data layer.
        using var connection = new SqliteConnection($"Data Source={DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            // GetValues fills the row in column order; null columns arrive as DBNull.Value, not
            // null.
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Enables the plug-in for all stores with the stand-in's key, then applies the test's own settings.</summary>
    public Task ConfigureAsync(Action<SquarespaceMigrationSettings> change = null) => WithScopeAsync(async sp =>
    {
        var settingService = sp.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<SquarespaceMigrationSettings>();
        settings.Enabled = true;
        settings.ApiKey = ApiStandIn.Key;
        settings.SiteUrl = "https://www.harborpottery.example";
        change?.Invoke(settings);
        await settingService.SaveSettingAsync(settings);
        // Clears the setting cache so the running site reads the new values at once.
        await settingService.ClearCacheAsync();
        return 0;
    });

    /// <summary>Starts a run from the dashboard as its Start button does; returns the controller's JSON.</summary>
    public static async Task<JsonElement> StartRunAsync(HttpClient browser, IEnumerable<MigrationStepType> steps, bool dryRun = false)
    {
        // Each chosen step is posted as its own Steps field with its numeric value, as a list of
        // checkboxes would post them.
        var fields = steps.Select(step => new KeyValuePair<string, string>("Steps", ((int)step).ToString()))
            .Append(new("DryRun", dryRun ? "true" : "false"));
        var response = await PostFormAsync(browser, "/Admin/SquarespaceMigrationRun/Start", fields);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>Polls the run's Status until it is final; returns the last status JSON.</summary>
    public static async Task<JsonElement> WaitForRunAsync(HttpClient browser, int runId, int seconds = 120)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var status = JsonDocument.Parse(await browser.GetStringAsync($"/Admin/SquarespaceMigrationRun/Status/{runId}")).RootElement;
            // After the deadline the last status is returned even when not final, so the caller's
            // assertions report the state instead of the loop running on.
            if (status.GetProperty("isFinal").GetBoolean() || DateTime.UtcNow > until)
                return status;
            await Task.Delay(200);
        }
    }

    /// <summary>Configures the plug-in, runs the steps from the dashboard and waits until the run is final.</summary>
    public async Task<JsonElement> RunStepsAsync(params MigrationStepType[] steps)
    {
        var browser = Browser();
        var start = await StartRunAsync(browser, steps);
        // On a refused start, the controller's message becomes the failure text.
        Assert.True(start.GetProperty("success").GetBoolean(), start.GetProperty("message").GetString());
        return await WaitForRunAsync(browser, start.GetProperty("runId").GetInt32());
    }

    /// <summary>
    /// Records which controller action each request reached, for tests that check routing.
    /// </summary>
    private class RecordEndpoint(ConcurrentQueue<(string, string, string)> reached) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use(async (context, proceed) =>
            {
                // The endpoint is read after the rest of the pipeline has run and routing has
                // chosen it; requests that reached no controller action are not recorded.
                await proceed();
                if (context.GetEndpoint()?.Metadata.GetMetadata<ControllerActionDescriptor>() is { } action)
                    reached.Enqueue((context.Request.Path, action.ControllerName, action.ActionName));
            });
            // Calling next after Use puts this middleware around everything the app adds itself.
            next(app);
        };
    }

    /// <summary>
    /// Redirects are not followed, so tests can assert the 302 status and its Location.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Posts a form as the admin's browser does.</summary>
    public static Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, IEnumerable<KeyValuePair<string, string>> fields) =>
        client.PostAsync(url, new FormUrlEncodedContent(fields));

    /// <summary>Posts the whole settings form with a file to an upload button's action; returns the page it answers.</summary>
    public static async Task<string> UploadAsync(HttpClient browser, string action, string input, string fileName, string content)
    {
        var page = await browser.GetStringAsync("/Admin/SquarespaceMigrationSettings/Configure");
        using var form = new MultipartFormDataContent();
        foreach (var field in FormFields(page, "settings-form"))
            form.Add(new StringContent(field.Value), field.Key);
        // The file part is named after the file input and carries the file name, as a browser
        // sends a chosen file.
        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } }, input, fileName);
        var response = await browser.PostAsync("/Admin/SquarespaceMigrationSettings/" + action, form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>The fields a form of the page posts as it stands, as a browser collects them.</summary>
    public static List<KeyValuePair<string, string>> FormFields(string page, string formId)
    {
        // The lazy match ends at the first </form>, so a nested form would cut it short; without a
        // form of that id the result is empty and no fields are returned.
        var form = Regex.Match(page, $"<form[^>]*id=\"{formId}\".*?</form>", RegexOptions.Singleline).Value;
        var fields = new List<KeyValuePair<string, string>>();
        // Matches each word with an optional quoted value; Skip(1) drops the tag name itself, a
        // repeated attribute keeps its first value, and one without a value maps to an empty
        // string. That is how selected and checked are detected. Example: <input name="A" value="x
        // &amp; y"> gives name=A and value=x & y.
        static Dictionary<string, string> Attributes(string tag) => Regex.Matches(tag, "([\\w-]+)(?:=\"([^\"]*)\")?")
            .Skip(1).GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(g.First().Groups[2].Value));

        foreach (Match tag in Regex.Matches(form, "<input[^>]*>|<select[^>]*>.*?</select>|<textarea[^>]*>.*?</textarea>", RegexOptions.Singleline))
        {
            // Attributes are read from the opening tag only, never from a select's options or a
            // textarea's text.
            var attributes = Attributes(Regex.Match(tag.Value, "^<[^>]*>").Value);
            if (!attributes.TryGetValue("name", out var name))
                continue;
            // A select posts one value and a textarea posts its decoded text without the leading
            // line break that follows the opening tag.
            if (tag.Value.StartsWith("<select"))
            {
                var options = Regex.Matches(tag.Value, "<option[^>]*>").Select(o => Attributes(o.Value)).ToList();
                // A select with no selected option posts its first option, and an option without a
                // value posts an empty string.
                var chosen = options.FirstOrDefault(o => o.ContainsKey("selected")) ?? options.FirstOrDefault();
                if (chosen != null)
                    fields.Add(new(name, chosen.GetValueOrDefault("value", "")));
            }
            else if (tag.Value.StartsWith("<textarea"))
                fields.Add(new(name, WebUtility.HtmlDecode(Regex.Match(tag.Value, ">(.*)</textarea>", RegexOptions.Singleline).Groups[1].Value).TrimStart('\r', '\n')));
            else if (attributes.GetValueOrDefault("type") is "checkbox")
            {
                // An unchecked checkbox posts nothing; a checked one posts its value, or on when
                // it has none, as browsers do.
                if (attributes.ContainsKey("checked"))
                    fields.Add(new(name, attributes.GetValueOrDefault("value", "on")));
            }
            else if (attributes.GetValueOrDefault("type") is not ("file" or "submit"))
                fields.Add(new(name, attributes.GetValueOrDefault("value", "")));
        }

        // Fields keep page order, which is why Shown's first match is the first field posted under
        // a name.
        return fields;
    }
}
