using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RuneGains.App.Components;
using RuneGains.App.Components.Pages;
using RuneGains.App.Services;
using RuneGains.Domain.Models;

namespace RuneGains.Tests;

public sealed class DashboardTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly TestApp app = new();

    public void Dispose() => app.Dispose();

    [Fact]
    public async Task Dashboard_OpensOnTheSetTabForTheSavedCharacterWithTheChosenColumns()
    {
        app.AnswerHiscores("Alpha", Csv(1_000));
        app.AnswerHiscores("Bravo", Csv(15_000_000));
        using var context = app.CreateContext();
        var (alpha, bravo) = await SeedAsync(context.Services, ApplicationSettings.Default with
        {
            DefaultDashboardTab = DashboardStartTab.SkillGraph,
            PrimarySkillGainColumn = SkillGainComparisonColumn.ThisYear,
            SecondarySkillGainColumn = SkillGainComparisonColumn.Yesterday
        });

        var page = context.Render<Dashboard>();
        page.WaitForAssertion(() => Assert.Contains("skill-group-panel", page.Markup), Wait);
        Assert.Empty(page.FindAll("table"));
        Assert.Equal("Bravo", page.Find("h1").TextContent);
        Assert.Equal(RuneGainsLinks.DownloadUrl, page.Find("section.automation-status a").GetAttribute("href"));

        page.FindAll("button[role=tab]").Single(button => button.TextContent == "Daily").Click();
        var headers = page.FindAll("th").Select(cell => cell.TextContent).ToArray();
        Assert.Equal(["Skill", "Level", "XP", "Rank", "This year", "Yesterday", "Progress"], headers);
        Assert.Equal("Overall", page.Find("tbody tr td").TextContent.Trim());
        var attack = page.Find($"a[href='/characters/{bravo.Id}/skills/attack']").Closest("tr")!;
        // 15M Attack XP is virtual level 100 (virtual levels are on by default); a 5M gain this year, none yesterday.
        Assert.Equal(["100", 15_000_000L.ToString("N0"), "900", "+" + 5_000_000L.ToString("N0"), "0"],
            attack.QuerySelectorAll("td").Skip(1).Take(5).Select(cell => cell.TextContent));
        Assert.NotNull(attack.QuerySelector(".skill-progress"));

        page.Find("select#dashboardCharacter").Change(alpha.Id.ToString());
        page.WaitForAssertion(() => Assert.Equal("Alpha", page.Find("h1").TextContent), Wait);
        var saved = await context.Services.GetRequiredService<IApplicationSettingsStore>().LoadSettingsAsync();
        Assert.Equal(alpha.Id, saved.SelectedDisplayCharacterId);
    }

    [Fact]
    public void Dashboard_WithoutAProfileShowsTheFirstRunPanel()
    {
        using var context = app.CreateContext();

        var page = context.Render<Dashboard>();

        page.WaitForAssertion(() => Assert.Equal("/settings", page.Find(".first-run-panel a").GetAttribute("href")), Wait);
        Assert.Empty(page.FindAll("button[role=tab]"));
    }

    [Fact]
    public void Routes_ShowTheErrorPanelWithAReferenceCodeWhenAPageFails()
    {
        File.WriteAllText(app.DatabasePath, "not a database file, so the first query fails");
        using var context = app.CreateContext();

        var routes = context.Render<Routes>();

        routes.WaitForAssertion(() => Assert.NotNull(routes.Find("[role=alert] h1")), Wait);
        routes.WaitForAssertion(() => Assert.DoesNotContain("Creating reference", routes.Find(".error-reference-code").TextContent), Wait);
        Assert.False(string.IsNullOrWhiteSpace(routes.Find(".error-reference-code").TextContent));
    }

    private static string Csv(long attack) =>
        TestApp.HiscoresCsv(new Dictionary<string, long> { ["Attack"] = attack }, rank: 900);

    /// <summary>
    /// Two characters, Alpha the main one and Bravo the saved display choice; each has a baseline
    /// two days old with Attack 5M below what the hiscores answer.
    /// </summary>
    private static async Task<(RuneScapeCharacter Alpha, RuneScapeCharacter Bravo)> SeedAsync(IServiceProvider services, ApplicationSettings settings)
    {
        var now = DateTimeOffset.UtcNow;
        var profile = RuneGainsProfile.Create("Tester", now.AddDays(-2));
        profile.TryAddCharacter("Alpha", now.AddDays(-2));
        profile.TryAddCharacter("Bravo", now.AddDays(-2).AddMinutes(1));
        await services.GetRequiredService<IProfileStore>().SaveProfileAsync(profile);
        var store = services.GetRequiredService<IXpSnapshotStore>();
        var parser = new HiscoresSnapshotParser();
        foreach (var character in profile.Characters)
        {
            var attack = character.DisplayName == "Bravo" ? 10_000_000 : 1_000;
            await store.SaveBaselineSnapshotAsync(character.Id, parser.Parse(character.DisplayName, Csv(attack), now.AddDays(-2))!);
        }

        await services.GetRequiredService<IApplicationSettingsStore>().SaveSettingsAsync(settings with { SelectedDisplayCharacterId = profile.Characters[1].Id });
        return (profile.Characters[0], profile.Characters[1]);
    }
}
