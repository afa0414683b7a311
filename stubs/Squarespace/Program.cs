// Replacement of Squarespace's public API (shared/SQUARESPACE_API.md): serves the documented paths and shapes from a
// data folder of JSON files (one a resource, images under images/), checks the bearer key, pages lists with a cursor.
using Squarespace.StandIn;

var builder = WebApplication.CreateBuilder(args);
var options = new StandInOptions
{
    DataFolder = builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"),
    Key = builder.Configuration["key"] ?? "test-key",
    PageSize = builder.Configuration.GetValue("page-size", 50)
};
var app = builder.Build();
new SquarespaceApi(options).Map(app);
app.Run();
