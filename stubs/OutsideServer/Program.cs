// Stands in for the outside services the program calls: the game's hiscores lite endpoint
// (m=hiscore/index_lite.ws), its Adventurer's Log RSS feed (m=adventurers-log/rssfeed) and the
// update manifest at RuneGainsLinks.StableManifestUrl (windows/stable.json). Each answer is read
// from the data files on every request, so an edited file is seen by the next lookup.
using System.Reflection;

var serverUrl = Environment.GetEnvironmentVariable("RUNEGAINS_STANDIN_SERVER") ?? "http://127.0.0.1:5311";
var dataFolder = Environment.GetEnvironmentVariable("RUNEGAINS_STANDIN_DATA")
    ?? Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "DataFolder").Value!;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(serverUrl);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

app.MapGet("/m=hiscore/index_lite.ws", async (string? player, CancellationToken cancellationToken) =>
{
    var path = PlayerDataFiles.Find(Path.Combine(dataFolder, "hiscores"), player, ".csv");
    if (path is null)
    {
        return Results.NotFound();
    }

    return Results.Text(await File.ReadAllTextAsync(path, cancellationToken), "text/plain; charset=utf-8");
});

app.MapGet("/m=adventurers-log/rssfeed", async (string? searchName, CancellationToken cancellationToken) =>
{
    var path = PlayerDataFiles.Find(Path.Combine(dataFolder, "adventure-log"), searchName, ".xml");
    if (path is null)
    {
        return Results.NotFound();
    }

    return Results.Text(await File.ReadAllTextAsync(path, cancellationToken), "application/rss+xml; charset=utf-8");
});

app.MapGet("/windows/stable.json", async (CancellationToken cancellationToken) =>
    Results.Text(await File.ReadAllTextAsync(Path.Combine(dataFolder, "stable.json"), cancellationToken), "application/json; charset=utf-8"));

app.Run();
