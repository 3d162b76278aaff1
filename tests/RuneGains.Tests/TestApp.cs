using System.Net;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RuneGains.App.Services;

namespace RuneGains.Tests;

/// <summary>
/// The app's services as AddRuneGainsAppServices joins them, over a temporary SQLite file, with
/// outgoing HTTP answered by <see cref="Responses"/>: a hiscores CSV, an RSS feed or a manifest
/// made by the test, keyed by the request's path and query.
/// </summary>
public sealed class TestApp : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "runegains-tests", Guid.NewGuid().ToString("N"));

    public TestApp(Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(directory);
        DatabasePath = Path.Combine(directory, "runegains.db");
        Services = new ServiceCollection();
        Services.AddRuneGainsAppServices(DatabasePath);
        Services.ConfigureHttpClientDefaults(builder => builder.ConfigurePrimaryHttpMessageHandler(() => new AnswerHandler(this)));
        configure?.Invoke(Services);
    }

    public string DatabasePath { get; }

    public IServiceCollection Services { get; }

    public Dictionary<string, Func<HttpResponseMessage>> Responses { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<Uri> Requests { get; } = [];

    public void AnswerHiscores(string playerName, string csv) =>
        Responses[$"/m=hiscore/index_lite.ws?player={Uri.EscapeDataString(playerName)}"] = () => Text(csv);

    public void AnswerAdventureLog(string playerName, string rss) =>
        Responses[$"/m=adventurers-log/rssfeed?searchName={Uri.EscapeDataString(playerName)}"] = () => Text(rss);

    public static HttpResponseMessage Text(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body) };

    /// <summary>
    /// A hiscores lite payload: Overall, then the 29 skills with the given experience (others 0).
    /// </summary>
    public static string HiscoresCsv(IReadOnlyDictionary<string, long> experienceBySkill, int rank = 1000)
    {
        var skills = HiscoresSnapshotParser.SkillNames
            .Select(skill => experienceBySkill.TryGetValue(skill, out var xp) ? xp : 0L)
            .ToArray();
        var lines = new List<string> { $"{rank},{skills.Length},{skills.Sum()}" };
        lines.AddRange(HiscoresSnapshotParser.SkillNames.Select((skill, index) =>
            $"{rank + index},{Domain.Models.RuneScapeSkillLevelCalculator.GetDisplayLevel(skill, skills[index], false)},{skills[index]}"));
        return string.Join('\n', lines);
    }

    public ServiceProvider Build() => Services.BuildServiceProvider();

    /// <summary>
    /// A bUnit context over the same services; chart interop calls are answered loosely.
    /// </summary>
    public BunitContext CreateContext()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        foreach (var descriptor in Services)
        {
            context.Services.Add(descriptor);
        }

        return context;
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    private sealed class AnswerHandler(TestApp app) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!;
            lock (app.Requests)
            {
                app.Requests.Add(uri);
            }

            return Task.FromResult(app.Responses.TryGetValue(uri.PathAndQuery, out var answer)
                ? answer()
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
