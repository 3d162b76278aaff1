using System.Net;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RuneGains.App.Services;
using RuneGains.Desktop;
using RuneGains.Desktop.Services;
using RuneGains.Domain.Models;

namespace RuneGains.Tests;

/// <summary>
/// Tests that move the home folder run alone, since the desktop config follows it.
/// </summary>
[CollectionDefinition(nameof(DesktopTests), DisableParallelization = true)]
public sealed class DesktopTestsCollection;

/// <summary>
/// The desktop program as MauiProgram.CreateMauiApp() joins it, under a temporary home folder,
/// with outgoing HTTP answered from <see cref="answers"/> by path and query (else 404).
/// </summary>
[Collection(nameof(DesktopTests))]
public sealed class DesktopTests : IDisposable
{
    private static readonly string[] HomeVariables = ["HOME", "XDG_DATA_HOME"];
    private readonly string home = Path.Combine(Path.GetTempPath(), "runegains-tests", Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string?> savedVariables = HomeVariables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly Dictionary<string, string> answers = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<MauiApp> apps = [];

    public DesktopTests()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        BlazorWebViewServiceCollectionExtensions.ConfigurePlatformServices = services =>
            services.ConfigureHttpClientDefaults(builder => builder.ConfigurePrimaryHttpMessageHandler(() => new AnswerHandler(answers)));
    }

    [Fact]
    public void TheMainPageHostsTheRoutesOfAHostPageInTheBuildOutput()
    {
        Launch();

        var view = new MainPage().FindByName<BlazorWebView>("blazorWebView");

        var root = Assert.Single(view.RootComponents);
        Assert.Equal(("#app", typeof(RuneGains.Desktop.Components.Routes)), (root.Selector, root.ComponentType));
        Assert.Contains("<div id=\"app\">", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, view.HostPage!)));
    }

    [Fact]
    public async Task DesktopPreferencesAreSavedInTheConfigUnderTheHomeFolder()
    {
        var host = Launch().GetRequiredService<IDesktopHostService>();
        await host.UpdateStartWithWindowsAsync(true);
        await host.UpdateCloseMinimizesToTrayAsync(true);
        await host.UpdateLaunchMinimizedToTrayAsync(true);
        await host.UpdateCloseMinimizesToTrayAsync(false);

        var preferences = await Launch().GetRequiredService<IDesktopHostService>().GetPreferencesAsync();

        Assert.Equal((true, true, false, true), (preferences.IsSupported, preferences.StartWithWindows, preferences.CloseMinimizesToTray, preferences.LaunchMinimizedToTray));
        Assert.Equal(Path.Combine(home, "data", "RuneGains", "runegains.db"), preferences.CurrentDatabasePath);
    }

    [Fact]
    public async Task ChangingTheDatabaseFolderCopiesTheDatabaseForTheNextLaunch()
    {
        var services = Launch();
        await services.GetRequiredService<IProfileStore>().SaveProfileAsync(RuneGainsProfile.Create("Moved", DateTimeOffset.UtcNow));
        var host = services.GetRequiredService<IDesktopHostService>();
        var file = Path.Combine(home, "file");
        File.WriteAllText(file, string.Empty);

        Assert.False((await host.ChangeDatabaseDirectoryAsync(" ")).Succeeded);
        Assert.False((await host.ChangeDatabaseDirectoryAsync(Path.Combine(file, "under-a-file"))).Succeeded);
        var result = await host.ChangeDatabaseDirectoryAsync(Path.Combine(home, "moved"));

        Assert.True(result.Succeeded && result.RestartRequired, result.Message);
        Assert.Equal(Path.Combine(home, "moved", "runegains.db"), result.DatabasePath);
        var next = Launch();
        Assert.Equal(result.DatabasePath, (await next.GetRequiredService<IDataManagementStore>().GetDataSummaryAsync()).DatabasePath);
        Assert.Equal("Moved", (await next.GetRequiredService<IProfileStore>().LoadProfileAsync())!.DisplayName);
    }

    [Fact]
    public async Task AResetPassSavesOneSnapshotPerCharacterAndRetriesOnlyAFailedOne()
    {
        var now = new DateTimeOffset(2025, 3, 12, 12, 0, 0, TimeSpan.Zero);
        var services = Launch();
        var profile = RuneGainsProfile.Create("Main", now);
        profile.TryAddCharacter("Alpha", now);
        profile.TryAddCharacter("Beta", now);
        await services.GetRequiredService<IProfileStore>().SaveProfileAsync(profile);
        var automation = services.GetServices<IHostedService>().OfType<ResetAutomationHostedService>().Single();
        var host = services.GetRequiredService<IDesktopHostService>();
        AnswerHiscores("Alpha");

        Assert.Equal(1, await automation.RunPassAsync(now));
        Assert.Null((await host.GetAutomationStatusAsync()).LastCompletedAutomatedSnapshotAtUtc);
        AnswerHiscores("Beta");
        Assert.Equal(1, await automation.RunPassAsync(now.AddMinutes(1)));
        Assert.Equal(0, await automation.RunPassAsync(now.AddMinutes(2)));

        Assert.Equal(now.AddMinutes(1), (await host.GetAutomationStatusAsync()).LastCompletedAutomatedSnapshotAtUtc);
        var snapshots = services.GetRequiredService<IXpSnapshotStore>();
        foreach (var character in profile.Characters)
        {
            var saved = Assert.Single(await snapshots.LoadSnapshotsAsync(character.Id), record => record.SnapshotKind == TrackedSnapshotKind.AutomaticReset);
            Assert.Equal(new DateTimeOffset(2025, 3, 12, 0, 0, 0, TimeSpan.Zero), saved.BlockStartUtc);
        }
    }

    [Fact]
    public async Task DismissingTheOfferedVersionHidesTheBannerOnLaterLaunches()
    {
        answers[new Uri(RuneGainsLinks.StableManifestUrl).PathAndQuery] = """{ "version": "9.9.9" }""";
        using (var scope = Launch().CreateScope())
        {
            var state = scope.ServiceProvider.GetRequiredService<UpdateNotificationSessionState>();
            await state.InitializeAsync();
            Assert.True(state.HasVisibleUpdate);
            await state.DismissCurrentUpdateAsync();
            Assert.False(state.HasVisibleUpdate);
        }

        using var nextScope = Launch().CreateScope();
        var next = nextScope.ServiceProvider.GetRequiredService<UpdateNotificationSessionState>();
        await next.CheckManuallyAsync();
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, next.CurrentResult.Status);
        Assert.False(next.HasVisibleUpdate);
    }

    public void Dispose()
    {
        apps.ForEach(app => app.Dispose());
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        BlazorWebViewServiceCollectionExtensions.ConfigurePlatformServices = null;
        foreach (var (name, value) in savedVariables)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        try
        {
            Directory.Delete(home, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    private IServiceProvider Launch()
    {
        var app = MauiProgram.CreateMauiApp();
        apps.Add(app);
        return app.Services;
    }

    private void AnswerHiscores(string playerName) =>
        answers[$"/m=hiscore/index_lite.ws?player={playerName}"] = TestApp.HiscoresCsv(new Dictionary<string, long> { ["Attack"] = 5000 });

    private sealed class AnswerHandler(Dictionary<string, string> answers) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answers.TryGetValue(request.RequestUri!.PathAndQuery, out var body)
                ? TestApp.Text(body)
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
