// Replacement of Squarespace's public API (shared/SQUARESPACE_API.md): serves the documented paths and shapes from a
// data folder of JSON files (one a resource, images under images/), checks the bearer key, pages lists with a cursor.
using Squarespace.StandIn;

var builder = WebApplication.CreateBuilder(args);
var options = new StandInOptions
{
    DataFolder = FindDataFolder(builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data")),
    Key = builder.Configuration["key"] ?? "test-key",
    PageSize = builder.Configuration.GetValue("page-size", 50)
};
var app = builder.Build();
new SquarespaceApi(options).Map(app);
app.Run();

// `dotnet run` starts in the project's folder: a relative path is looked for there and in the folders above it.
static string FindDataFolder(string path)
{
    for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null && !Path.IsPathRooted(path); dir = dir.Parent)
        if (Directory.Exists(Path.Combine(dir.FullName, path)))
            return Path.Combine(dir.FullName, path);
    return Directory.Exists(path) ? path : throw new DirectoryNotFoundException($"No data folder at {path}");
}
