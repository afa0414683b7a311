extern alias StandIn;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using StandIn::Squarespace.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>The Squarespace API stand-in on a loopback port, shared by all tests; it pages lists by two items.</summary>
public static class ApiStandIn
{
    public const string Key = "test-key";
    private static readonly Lazy<string> _url = new(Start);

    public static string Url => _url.Value;

    public static string DataFolder { get; } = Path.Combine(AppContext.BaseDirectory, "sample-data");

    private static string Start()
    {
        CopyFolder(FindSampleData(), DataFolder);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        new SquarespaceApi(new StandInOptions { DataFolder = DataFolder, Key = Key, PageSize = 2 }).Map(app);
        app.StartAsync().GetAwaiter().GetResult();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
        Environment.SetEnvironmentVariable("SQUARESPACE_API_URL", url);
        return url;
    }

    private static string FindSampleData([CallerFilePath] string thisFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", "..", "stubs", "Squarespace", "data"));

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}

/// <summary>The nopCommerce host stand-in, in-process, on a fresh SQLite file.</summary>
public class HostFactory : WebApplicationFactory<Program>
{
    public HostFactory(string databasePath = null)
    {
        _ = ApiStandIn.Url;
        DatabasePath = databasePath ?? Path.Combine(Path.GetTempPath(), "sqmt-tests", Guid.NewGuid().ToString("N"), "nop.sqlite");
    }

    public string DatabasePath { get; }

    /// <summary>The controller and action that each request of this host reached.</summary>
    public ConcurrentQueue<(string Path, string Controller, string Action)> Reached { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(AppContext.BaseDirectory);
        builder.UseSetting("Database", DatabasePath);
        builder.UseSetting("ScheduleTasks:PollSeconds", "3600");
        builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(new RecordEndpoint(Reached)));
    }

    /// <summary>A scope of the host's services, to read what the jobs wrote.</summary>
    public async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> read)
    {
        await using var scope = Services.CreateAsyncScope();
        return await read(scope.ServiceProvider);
    }

    /// <summary>Rows of a plain SQL query on the host's database.</summary>
    public List<object[]> Query(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    private class RecordEndpoint(ConcurrentQueue<(string, string, string)> reached) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use(async (context, proceed) =>
            {
                await proceed();
                if (context.GetEndpoint()?.Metadata.GetMetadata<ControllerActionDescriptor>() is { } action)
                    reached.Enqueue((context.Request.Path, action.ControllerName, action.ActionName));
            });
            next(app);
        };
    }

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Posts a form as the admin's browser does.</summary>
    public static Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, IEnumerable<KeyValuePair<string, string>> fields) =>
        client.PostAsync(url, new FormUrlEncodedContent(fields));
}
