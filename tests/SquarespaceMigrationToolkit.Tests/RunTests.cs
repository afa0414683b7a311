/*
 * Exercises the migration run controller and its background job runner through an in-process host:
 * dashboard, preview counts, starting, status polling, pause, resume, cancel, dry runs, run
 * history and the scheduled watchdog. Runs execute on a worker outside the request, so a test
 * starts a run with one post and then polls the Status action, read as JSON, until a condition
 * holds. Expected counts are read from the same JSON data files the API answers from, so they
 * follow that data. Some tests change the database by SQL, through a trigger or rewritten
 * timestamps, to force failures, stalled runs and aged rows.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Web.Host;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 5: dashboard and run control — preview, start, status, pause, resume, cancel, dry run, run history, watchdog.</summary>
public class RunTests
{
    /// <summary>
    /// Route prefix of the run controller; action names are appended to it.
    /// </summary>
    private const string Run = "/Admin/SquarespaceMigrationRun/";
    /// <summary>
    /// Short aliases so step lists in calls and assertions stay readable.
    /// </summary>
    private const MigrationStepType Categories = MigrationStepType.Categories, Products = MigrationStepType.Products,
        Customers = MigrationStepType.Customers, Orders = MigrationStepType.Orders;
    /// <summary>
    /// Run statuses as ints, because the Status JSON gives statusId as a number.
    /// </summary>
    private const int Running = (int)MigrationRunStatus.Running, Paused = (int)MigrationRunStatus.Paused,
        Completed = (int)MigrationRunStatus.Completed, CompletedWithErrors = (int)MigrationRunStatus.CompletedWithErrors,
        Cancelled = (int)MigrationRunStatus.Cancelled, Interrupted = (int)MigrationRunStatus.Interrupted;

    /// <summary>
    /// Turns name and value pairs into form fields and parses the answer as JSON; params lets a
    /// call pass no fields at all.
    /// </summary>
    private static async Task<JsonElement> PostAsync(HttpClient browser, string action, params (string Name, string Value)[] fields)
    {
        var response = await HostFactory.PostFormAsync(browser, Run + action, fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Throws if the answer has no message property.
    /// </summary>
    private static string Message(JsonElement answer) => answer.GetProperty("message").GetString();

    /// <summary>
    /// Reads the run's current state from Status/{runId}.
    /// </summary>
    private static async Task<JsonElement> StatusAsync(HttpClient browser, int runId) =>
        JsonDocument.Parse(await browser.GetStringAsync(Run + "Status/" + runId)).RootElement;

    /// <summary>Polls Status until the condition holds; returns every status read on the way.</summary>
    private static async Task<List<JsonElement>> PollAsync(HttpClient browser, int runId, Func<JsonElement, bool> until)
    {
        // Every status read is kept, so callers can check states passed on the way and take the
        // last as the final one.
        var seen = new List<JsonElement>();
        // After 120 seconds the loop returns even though the condition never held, leaving the
        // caller's assertions to fail instead of hanging the test.
        var limit = DateTime.UtcNow.AddSeconds(120);
        while (true)
        {
            seen.Add(await StatusAsync(browser, runId));
            if (until(seen[^1]) || DateTime.UtcNow > limit)
                return seen;
            // A 100 ms pause between reads keeps the polling light on the worker.
            await Task.Delay(100);
        }
    }

    /// <summary>Waits until the worker that wrote a run's last status has let go of the run lock.</summary>
    private static Task WaitIdleAsync(HostFactory host) => host.WithScopeAsync(async sp =>
    {
        // Loops until the runner holds no current run and IsRunningAsync is false, so a following
        // start, resume or SQL rewrite does not race the worker that wrote the last status.
        var runner = sp.GetRequiredService<MigrationJobRunner>();
        while (runner.CurrentRunId != 0 || await runner.IsRunningAsync())
            await Task.Delay(50);
        return 0;
    });

    private static int StatusId(JsonElement status) => status.GetProperty("statusId").GetInt32();

    /// <summary>
    /// Single throws if the status has no step of that type or lists it twice.
    /// </summary>
    private static JsonElement Step(JsonElement status, MigrationStepType step) =>
        status.GetProperty("steps").EnumerateArray().Single(s => s.GetProperty("stepTypeId").GetInt32() == (int)step);

    /// <summary>
    /// Reads a named integer counter or id from a step.
    /// </summary>
    private static int Count(JsonElement step, string counter) => step.GetProperty(counter).GetInt32();

    /// <summary>
    /// Asserts the start succeeded, showing the controller's message on failure, and returns the
    /// new run id.
    /// </summary>
    private static int StartedRunId(JsonElement start)
    {
        Assert.True(start.GetProperty("success").GetBoolean(), Message(start));
        return start.GetProperty("runId").GetInt32();
    }

    /// <summary>
    /// First column of the one row, converted to long because counts arrive as long.
    /// </summary>
    private static long Scalar(HostFactory host, string sql) => Convert.ToInt64(host.Query(sql).Single()[0]);

    /// <summary>
    /// Parses resource.json from ApiStandIn.DataFolder as an array, so expected counts follow the
    /// data the run extracts.
    /// </summary>
    private static JsonArray Data(string resource) => JsonNode.Parse(File.ReadAllText(Path.Combine(ApiStandIn.DataFolder, resource + ".json")))!.AsArray();

    [Fact]
    public async Task DashboardShowsConnectionStepsWithExpectedCountsLatestRunAndHistory()
    {
        using var host = new HostFactory();
        // Configuring with no changes still sets the plugin up, which the dashboard needs before
        // it shows connection and steps.
        await host.ConfigureAsync();
        var browser = host.Browser();
        // One finished Categories run gives the dashboard a latest run and the history one row.
        var runId = StartedRunId(await HostFactory.StartRunAsync(browser, [Categories]));
        await HostFactory.WaitForRunAsync(browser, runId);

        var page = await browser.GetStringAsync(Run + "Index");

        Assert.Contains("id=\"site-title\">Harbor Pottery<", page);
        // The connection check lists each API scope with its result.
        Assert.Contains("v2/commerce/products: granted", page);
        // Products and orders expect the whole data arrays; customers only the profiles flagged
        // isCustomer.
        Assert.Contains($"id=\"expected-{(int)Products}\">{Data("products").Count}<", page);
        Assert.Contains($"id=\"expected-{(int)Customers}\">{Data("profiles").Count(p => (bool)p!["isCustomer"]!)}<", page);
        Assert.Contains($"id=\"expected-{(int)Orders}\">{Data("orders").Count}<", page);
        // Products comes checked by default, while Pages is rendered disabled here and cannot be
        // chosen.
        Assert.Contains($"name=\"Steps\" value=\"{(int)Products}\" checked=\"checked\"", page);
        Assert.Contains($"name=\"Steps\" value=\"{(int)MigrationStepType.Pages}\" disabled=\"disabled\"", page);
        Assert.Contains($"id=\"latest-run\">Latest run: <a href=\"{Run}View/{runId}\">", page);

        // Posts the run-search form's fields as rendered, so RunList gets the same default filters
        // the page sends.
        var list = await HostFactory.PostFormAsync(browser, Run + "RunList", HostFactory.FormFields(page, "run-search"));
        var run = JsonDocument.Parse(await list.Content.ReadAsStringAsync()).RootElement.GetProperty("data").EnumerateArray().Single();
        Assert.Equal(runId, run.GetProperty("id").GetInt32());
        Assert.Equal(Completed, run.GetProperty("statusId").GetInt32());
        // The summary names the step and shows two numbers for its two categories.
        Assert.Equal("Categories 2/2", run.GetProperty("stepsSummary").GetString());
        // A finished run may be deleted, unlike one still held by a job.
        Assert.True(run.GetProperty("canDelete").GetBoolean());
    }

    [Fact]
    public async Task PreviewReturnsTheCountOfEachSelectedStepFromTheApi()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync();
        var browser = host.Browser();
        // Takes the run form's fields as rendered and replaces only the order date range with a
        // narrower one.
        var fields = HostFactory.FormFields(await browser.GetStringAsync(Run + "Index"), "run-form")
            .Where(field => field.Key is not ("OrdersFromDate" or "OrdersToDate"))
            .Append(new("OrdersFromDate", "2025-06-11")).Append(new("OrdersToDate", "2025-06-15"));

        var response = await HostFactory.PostFormAsync(browser, Run + "Preview", fields);
        var preview = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        Assert.True(preview.GetProperty("success").GetBoolean(), preview.ToString());
        // A count that is not a JSON number is read as null instead of throwing.
        var counts = preview.GetProperty("counts").EnumerateArray()
            .ToDictionary(count => (MigrationStepType)count.GetProperty("stepTypeId").GetInt32(), count => count.GetProperty("count").ValueKind == JsonValueKind.Number ? count.GetProperty("count").GetInt32() : (int?)null);
        // Categories are counted from store_pages, the same source the Categories step imports.
        Assert.Equal(Data("store_pages").Count, counts[Categories]);
        Assert.Equal(Data("products").Count, counts[Products]);
        Assert.Equal(Data("profiles").Count(p => (bool)p!["isCustomer"]!), counts[Customers]);
        Assert.Equal(Data("discounts").Count, counts[MigrationStepType.Discounts]);
        Assert.Equal(2, counts[Orders]); // ord-1002 (June 12) and ord-1003 (June 15) of the four
    }

    [Fact]
    public async Task StartRunsTheChosenStepsInTheBackgroundAndViewShowsTheirProgress()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync();
        var browser = host.Browser();
        // The store refuses the customers of this run, so the three customer profiles fail alike; the fourth is a newsletter subscriber.
        host.Query("create trigger refuse_customers before insert on Customer when new.Email like '%@example.com' begin select raise(abort, 'customer refused by the store'); end");

        // The store refuses the customer inserts by trigger, so this run must end with errors
        // while products still import.
        var start = await HostFactory.StartRunAsync(browser, [Products, Customers]);
        var runId = StartedRunId(start);
        Assert.Equal($"Migration run {runId} has started.", Message(start));
        // Polls until isFinal, keeping every status so the Running state during Products can be
        // checked afterwards.
        var seen = await PollAsync(browser, runId, status => status.GetProperty("isFinal").GetBoolean());

        Assert.Contains(seen, status => StatusId(status) == Running && status.GetProperty("currentStep").GetString() == "Products");
        var final = seen[^1];
        // One step with failures makes the whole run CompletedWithErrors.
        Assert.Equal(CompletedWithErrors, StatusId(final));
        // The Site step runs though it was not chosen, and reports the site title and source
        // currency.
        var site = Step(final, MigrationStepType.Site);
        Assert.Equal((int)MigrationStepStatus.Completed, Count(site, "statusId"));
        Assert.StartsWith("Harbor Pottery, source currency USD", site.GetProperty("message").GetString());
        var products = Step(final, Products);
        Assert.Equal((int)MigrationStepStatus.Completed, Count(products, "statusId"));
        // All four products pass every stage: expected, extracted, processed and succeeded.
        Assert.Equal([4, 4, 4, 4], new[] { Count(products, "expected"), Count(products, "extracted"), Count(products, "processed"), Count(products, "succeeded") });
        var customers = Step(final, Customers);
        Assert.Equal((int)MigrationStepStatus.CompletedWithErrors, Count(customers, "statusId"));
        // Failed rows still count as processed, so processed equals succeeded plus failed: 4 = 1 +
        // 3.
        Assert.Equal([4, 4, 1, 3], new[] { Count(customers, "extracted"), Count(customers, "processed"), Count(customers, "succeeded"), Count(customers, "failed") });
        // Each product was staged for this run and marked Loaded once written to the store.
        Assert.Equal(4, Scalar(host, $"select count(*) from SquarespaceMigrationStaging where RunId = {runId} and StepTypeId = {(int)Products} and EntityTypeId = {(int)SquarespaceEntityType.Product} and StatusId = {(int)StagingStatus.Loaded}"));
        Assert.Equal(4, Scalar(host, "select count(*) from Product where Deleted = 0"));
        // Errors are grouped by message, so the three identical refusals form one entry with count
        // 3.
        var topError = final.GetProperty("topErrors").EnumerateArray().Single();
        Assert.Contains("customer refused by the store", topError.GetProperty("message").GetString());
        Assert.Equal(3, topError.GetProperty("count").GetInt32());

        var view = await browser.GetStringAsync(Run + "View/" + runId);
        Assert.Contains($"<tr id=\"step-{(int)Products}\">", view);
        Assert.Contains("<td>Products</td><td>Completed</td><td>4</td><td>4</td><td>4</td>", view);
        Assert.Contains("Customers: 4 extracted, 1 imported, 0 updated, 0 skipped, 3 failed", view);
        // The view shows the grouped error message with its count in the next cell.
        Assert.Matches("<td>[^<]*customer refused by the store[^<]*</td><td>3</td>", view);
    }

    [Fact]
    public async Task StartRefusesWithoutStepsAndWhenThePluginIsDisabled()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        // Before configuration the dashboard shows only a not-configured marker.
        Assert.Contains("id=\"not-configured\"", await browser.GetStringAsync(Run + "Index"));
        await host.ConfigureAsync();

        Assert.Equal("Select at least one step.", Message(await HostFactory.StartRunAsync(browser, [])));
        // Site alone does not count as a chosen step and gets the same answer as an empty list.
        Assert.Equal("Select at least one step.", Message(await HostFactory.StartRunAsync(browser, [MigrationStepType.Site])));

        await host.ConfigureAsync(settings => settings.Enabled = false);
        // With Enabled off, starting is refused and the dashboard shows the same message as a
        // warning.
        Assert.Equal("The migration is disabled in the settings.", Message(await HostFactory.StartRunAsync(browser, [Categories])));
        Assert.Contains("class=\"notification warning\">The migration is disabled in the settings.<", await browser.GetStringAsync(Run + "Index"));
        // Refused starts leave no run row behind.
        Assert.Equal(0, Scalar(host, "select count(*) from SquarespaceMigrationRun"));
    }

    [Fact]
    public async Task DryRunExtractsAndLogsSamplesAndWritesNothingIntoTheStore()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync();
        var browser = host.Browser();
        // Counts these tables first, the plugin's entity map included, to prove the dry run adds
        // no row to any of them.
        var storeTables = new[] { "Category", "Product", "Customer", "Address", "UrlRecord", "Picture", "SquarespaceMigrationMap" };
        var before = storeTables.Select(table => Scalar(host, $"select count(*) from {table}")).ToList();

        var runId = StartedRunId(await HostFactory.StartRunAsync(browser, [Categories, Products, Customers], dryRun: true));
        var final = await HostFactory.WaitForRunAsync(browser, runId);

        Assert.Equal(Completed, StatusId(final));
        // A dry run is recorded in Preview mode.
        Assert.Equal((int)MigrationRunMode.Preview, final.GetProperty("modeId").GetInt32());
        Assert.Equal(4, Count(Step(final, Products), "extracted"));
        // Products are extracted but none succeed, because nothing is written to the store.
        Assert.Equal(0, Count(Step(final, Products), "succeeded"));
        Assert.Equal($"Dry run: {Data("profiles").Count} records staged; nothing imported.", Step(final, Customers).GetProperty("message").GetString());
        Assert.Equal(before, storeTables.Select(table => Scalar(host, $"select count(*) from {table}")).ToList());
        // Staging still holds the extracted records for inspection.
        Assert.True(Scalar(host, $"select count(*) from SquarespaceMigrationStaging where RunId = {runId}") >= 9);
        // The doubled single quotes escape a quote in SQL, and % leaves the sample count open.
        var sample = host.Query($"select Details from SquarespaceMigrationLog where RunId = {runId} and Message like 'Dry run: 4 records of ''Product'' staged, % shown as samples'").Single();
        Assert.Contains("prod-mug", (string)sample[0]);
    }

    [Fact]
    public async Task PauseResumeAndCancelARunningRun()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync();
        var browser = host.Browser();

        var runId = StartedRunId(await HostFactory.StartRunAsync(browser, [Products, Customers, Orders]));
        // Waits for Running so the pause reaches a live worker.
        await PollAsync(browser, runId, status => StatusId(status) == Running);
        var pause = await PostAsync(browser, "Pause", ("id", runId.ToString()));
        Assert.Equal("A pause has been requested.", Message(pause));
        // Polls until the run leaves Running, then waits for the worker to let go of the run lock
        // before checking and resuming.
        var paused = (await PollAsync(browser, runId, status => StatusId(status) != Running))[^1];
        await WaitIdleAsync(host);

        Assert.Equal(Paused, StatusId(paused));
        // the pause is honoured at the first check, after the first page of products
        Assert.Equal([(int)MigrationStepStatus.Extracting, 2], new[] { Count(Step(paused, Products), "statusId"), Count(Step(paused, Products), "extracted") });
        // Steps after the paused one have not begun and stay Pending.
        Assert.Equal((int)MigrationStepStatus.Pending, Count(Step(paused, Orders), "statusId"));
        // A paused run cannot be paused again.
        Assert.Equal("The run is not running.", Message(await PostAsync(browser, "Pause", ("id", runId.ToString()))));

        // Resume continues the same run id instead of starting a new run.
        Assert.Equal($"Run {runId} has been resumed.", Message(await PostAsync(browser, "Resume", ("id", runId.ToString()))));
        var final = await HostFactory.WaitForRunAsync(browser, runId);

        Assert.Equal(Completed, StatusId(final));
        Assert.All(new[] { Products, Customers, Orders }, step => Assert.Equal((int)MigrationStepStatus.Completed, Count(Step(final, step), "statusId")));
        Assert.Equal(4, Count(Step(final, Products), "processed"));
        Assert.Equal(4, Count(Step(final, Orders), "succeeded"));
        Assert.Equal(5, Scalar(host, "select count(*) from Product")); // the four and the placeholder of a retired one
        Assert.Equal(4, Scalar(host, "select count(*) from [Order]"));
        // Resume reuses the rows staged before the pause: still four product rows for the run, not
        // six.
        Assert.Equal(4, Scalar(host, $"select count(*) from SquarespaceMigrationStaging where RunId = {runId} and EntityTypeId = {(int)SquarespaceEntityType.Product}"));
        var logs = host.Query($"select Message from SquarespaceMigrationLog where RunId = {runId} order by Id").Select(row => (string)row[0]).ToList();
        // Pause and resume are each logged once, in that order.
        Assert.Equal(["Migration paused", "Resume migration"], logs.Where(line => line is "Migration paused" or "Resume migration"));

        // A completed run refuses every control action, each with its own message.
        Assert.Equal("The run is not running.", Message(await PostAsync(browser, "Pause", ("id", runId.ToString()))));
        Assert.Equal("This run cannot be resumed.", Message(await PostAsync(browser, "Resume", ("id", runId.ToString()))));
        Assert.Equal("The run has already finished.", Message(await PostAsync(browser, "Cancel", ("id", runId.ToString()))));

        // Waits for the first run's worker to let go, otherwise the next start is refused as
        // already running.
        await WaitIdleAsync(host);
        var secondId = StartedRunId(await HostFactory.StartRunAsync(browser, [Products, Customers, Orders]));
        await PollAsync(browser, secondId, status => StatusId(status) == Running);
        // Only one run may be active at a time.
        Assert.Equal("A migration is already running.", Message(await HostFactory.StartRunAsync(browser, [Products])));
        // A run held by a job cannot be deleted.
        Assert.Equal("The run is still in use by a job.", Message(await PostAsync(browser, "Delete", ("id", secondId.ToString()))));
        Assert.Equal("Cancelling has been requested.", Message(await PostAsync(browser, "Cancel", ("id", secondId.ToString()))));
        var cancelled = await HostFactory.WaitForRunAsync(browser, secondId);

        // Cancelling ends the run as Cancelled and logs it, and a cancelled run cannot be resumed.
        Assert.Equal(Cancelled, StatusId(cancelled));
        Assert.Contains("Migration cancelled", cancelled.GetProperty("lastLogs").EnumerateArray().Select(line => line.GetProperty("message").GetString()));
        Assert.Equal("This run cannot be resumed.", Message(await PostAsync(browser, "Resume", ("id", secondId.ToString()))));
    }

    [Fact]
    public async Task RunHistoryDeletesStagingOrTheWholeRunAndDownloadsTheSummary()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync();
        var browser = host.Browser();
        var runId = StartedRunId(await HostFactory.StartRunAsync(browser, [Categories]));
        await HostFactory.WaitForRunAsync(browser, runId);
        // The run must have staged rows, so the deletion message below has a count to report.
        var staged = Scalar(host, $"select count(*) from SquarespaceMigrationStaging where RunId = {runId}");
        Assert.True(staged > 0);

        // The summary downloads as a JSON file named after the run id.
        var summary = await browser.GetAsync(Run + "DownloadSummary/" + runId);
        Assert.Equal("application/json", summary.Content.Headers.ContentType!.MediaType);
        Assert.Equal($"squarespace-migration-run-{runId}.json", summary.Content.Headers.ContentDisposition!.FileName);
        var json = JsonNode.Parse(await summary.Content.ReadAsStringAsync())!;
        Assert.Equal(runId, (int)json["runId"]!);
        Assert.Equal("Completed", (string)json["status"]!);
        Assert.Contains(json["steps"]!.AsArray(), step => (string)step!["stepType"]! == "Categories" && (int)step["succeeded"]! == 2);

        // The message reports the number of staging rows removed, which must match the count read
        // before; the run itself stays.
        Assert.Equal($"{staged} staging rows have been deleted.", Message(await PostAsync(browser, "DeleteStaging", ("id", runId.ToString()))));
        Assert.Equal(0, Scalar(host, $"select count(*) from SquarespaceMigrationStaging where RunId = {runId}"));
        Assert.Equal(1, Scalar(host, $"select count(*) from SquarespaceMigrationRun where Id = {runId}"));

        // Deleting the run removes its steps and logs too, but the imported categories stay in the
        // store.
        Assert.Equal("The run has been deleted.", Message(await PostAsync(browser, "Delete", ("id", runId.ToString()))));
        Assert.Equal(0, Scalar(host, $"select count(*) from SquarespaceMigrationRun where Id = {runId}"));
        Assert.Equal(0, Scalar(host, $"select count(*) from SquarespaceMigrationStep where RunId = {runId}"));
        Assert.Equal(0, Scalar(host, $"select count(*) from SquarespaceMigrationLog where RunId = {runId}"));
        Assert.Equal(2, Scalar(host, "select count(*) from Category"));
    }

    [Fact]
    public async Task WatchdogInterruptsAStalledRunResumesItAndDeletesOldLogsAndStaging()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync(settings =>
        {
            // Short limits, so a 30-minute-old heartbeat is stale and rows aged 8 days are past
            // retention; auto resume starts off, so the watchdog first only interrupts.
            settings.StaleAfterMinutes = 5;
            settings.AutoResumeAfterRestart = false;
            settings.LogRetentionDays = 7;
            settings.StagingRetentionDays = 7;
        });
        var browser = host.Browser();
        // Takes the hosted scheduler so the test can run due tasks on demand.
        var tasks = host.Services.GetServices<IHostedService>().OfType<ScheduleTaskHost>().Single();

        var oldId = StartedRunId(await HostFactory.StartRunAsync(browser, [Categories]));
        await HostFactory.WaitForRunAsync(browser, oldId);
        await WaitIdleAsync(host);
        // Ages the first run's finish time and its logs past the 7-day retention, in the text form
        // the queries compare.
        var old = DateTime.UtcNow.AddDays(-8).ToString("yyyy-MM-dd HH:mm:ss");
        host.Query($"update SquarespaceMigrationRun set FinishedOnUtc = '{old}' where Id = {oldId}");
        host.Query($"update SquarespaceMigrationLog set CreatedOnUtc = '{old}' where RunId = {oldId}");

        // A worker that crashed mid-run leaves its run Running with a heartbeat that stopped.
        var runId = StartedRunId(await HostFactory.StartRunAsync(browser, [Products, Customers]));
        // The run is paused and left idle first, so no live worker touches it when SQL sets it
        // back to Running.
        await PollAsync(browser, runId, status => StatusId(status) == Running);
        await PostAsync(browser, "Pause", ("id", runId.ToString()));
        await PollAsync(browser, runId, status => StatusId(status) == Paused);
        await WaitIdleAsync(host);
        // The heartbeat is set 30 minutes back, beyond the 5-minute stale limit.
        host.Query($"update SquarespaceMigrationRun set StatusId = {Running}, HeartbeatUtc = '{DateTime.UtcNow.AddMinutes(-30):yyyy-MM-dd HH:mm:ss}' where Id = {runId}");

        // One pass of due tasks should both interrupt the stalled run and purge the aged rows.
        await tasks.RunDueTasksAsync();

        Assert.Equal(Interrupted, StatusId(await StatusAsync(browser, runId)));
        // The aged run loses its staging and logs, while the interrupted run keeps its staging for
        // resuming.
        Assert.Equal(0, Scalar(host, $"select count(*) from SquarespaceMigrationStaging where RunId = {oldId}"));
        Assert.Equal(0, Scalar(host, $"select count(*) from SquarespaceMigrationLog where RunId = {oldId}"));
        Assert.True(Scalar(host, $"select count(*) from SquarespaceMigrationStaging where RunId = {runId}") > 0);
        // The run's LastError names the watchdog as the cause of the interruption.
        Assert.Contains("watchdog", (string)host.Query($"select LastError from SquarespaceMigrationRun where Id = {runId}").Single()[0]);

        await host.ConfigureAsync(settings => settings.AutoResumeAfterRestart = true);
        // Clearing LastStartUtc makes every scheduled task due again, so the watchdog runs once
        // more, now allowed to resume.
        host.Query("update ScheduleTask set LastStartUtc = null");
        await tasks.RunDueTasksAsync();
        var final = await HostFactory.WaitForRunAsync(browser, runId);

        Assert.Equal(Completed, StatusId(final));
        Assert.Equal(4, Count(Step(final, Products), "succeeded"));
        // Without the Orders step there is no extra product, so only the four exist; three
        // customers match the example.com filter.
        Assert.Equal(4, Scalar(host, "select count(*) from Product"));
        Assert.Equal(3, Scalar(host, "select count(*) from Customer where Email like '%@example.com'"));
    }
}
