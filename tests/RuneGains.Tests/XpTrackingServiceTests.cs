/*
 * Seeds a character with a baseline and dated automatic reset snapshots, answers the live hiscores
 * and adventure log through TestApp, and checks the figures XpTrackingService derives at a fixed
 * Now. SeedAsync stores the first history entry as the baseline and each later one as a reset
 * snapshot whose block start is its own time. Each test's numbers can therefore be traced from its
 * Csv calls plus the live answer. The tests cover day, week and longer windows, fallbacks when
 * either HTTP source fails, and per-skill analytics.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using RuneGains.App.Components.Charts;
using RuneGains.App.Services;
using RuneGains.Domain.Models;

namespace RuneGains.Tests;

public sealed class XpTrackingServiceTests
{
    private const string Player = "Copper_Wren";
    /// <summary>
    /// Player contains no characters that need escaping, so these match the paths TestApp builds in
    /// its Answer helpers.
    /// </summary>
    private const string HiscoresPath = $"/m=hiscore/index_lite.ws?player={Player}";
    private const string FeedPath = $"/m=adventurers-log/rssfeed?searchName={Player}";

    // Friday; the week started on Wednesday the 12th.
    private static readonly DateTimeOffset Now = Day(14, 12);

    [Fact]
    public async Task Summary_ReadsEachWindowFromItsFirstSnapshotOrTheLastBefore()
    {
        using var app = new TestApp();
        app.AnswerHiscores(Player, Csv(attack: 4_600, strength: 4_900, rank: 900));
        app.AnswerAdventureLog(Player, "<rss version=\"2.0\"><channel><item><title>Levelled up Attack.</title><description>Now level 10.</description><pubDate>Thu, 13 Mar 2025 10:00:00 GMT</pubDate></item></channel></rss>");
        using var provider = app.Build();
        // No snapshot on the 11th; the one at 00:00 on the 12th opens the 12th and the week.
        var character = await SeedAsync(provider,
            (Day(10, 10), Csv(attack: 1_000)),
            (Day(12), Csv(attack: 1_500)),
            (Day(13), Csv(attack: 2_000)),
            (Day(14), Csv(attack: 4_000, strength: 5_000)));

        var summary = await provider.GetRequiredService<XpTrackingService>().GetSummaryAsync(character, Now);

        // Attack per day over the last five days: Day(10) 0; Day(11) 500, from 1,000 to Day(12)'s
        // 1,500, with the window using the last snapshot before it; Day(12) 500; Day(13) 2,000;
        // and today 600, up to the live 4,600.
        Assert.Equal([0L, 500, 500, 2_000, 600], summary.AllSkillTrends[0].Points.TakeLast(5).Select(point => point.Value));
        Assert.Equal((30, "Mar 14", 500L), (summary.DailyTrend.Count, summary.DailyTrend[^1].Label, summary.DailyTrend[^1].Value));
        // Overall live is 9,500: today is 9,500 - 9,000 = 500, the week from Day(12)'s 1,500 gives
        // 8,000, and both longer windows open at the 1,000 baseline for 8,500.
        Assert.Equal([500L, 8_000, 8_500, 8_500], summary.PeriodGains.Select(gain => gain.ExperienceGained));
        // The week opened at Day(12), so it next resets seven days later.
        Assert.Equal(Day(19), summary.PeriodGains[1].NextResetAt);
        // Rank 900 is 100 better than the baseline's 1,000, and 7,000 is the Day(13)-to-Day(14)
        // overall gain, from 2,000 to 9,000.
        Assert.Equal(new SkillXpGainRow("Overall", 29, 9_500, 900, 100, 500, 7_000, 8_000, 8_500, 8_500), summary.SkillGains[0]);
        var strength = summary.SkillGains.Single(row => row.SkillName == "Strength");
        // Strength fell from 5,000 to 4,900 today, which shows as 0 rather than -100; over the
        // week it gained 4,900 from 0.
        Assert.Equal((0L, 4_900L), (strength.TodayExperienceGained, strength.WeekExperienceGained));
        // Only Attack gains today, so it alone appears.
        Assert.Equal(["Attack"], summary.SkillBreakdown.Select(point => point.Label));
        // Attack gained 3,600 over the baseline across four active days, which is 900 per day.
        Assert.Equal(900, summary.SkillGoalProjections.Single(goal => goal.SkillName == "Attack").AverageExperiencePerActiveDay);
        Assert.Equal((6, 900L), (summary.OverallRankTrend.Count, summary.OverallRankTrend[^1].Value));
        Assert.True(summary.IsAdventureLogAvailable);
        Assert.Equal("Attack", Assert.Single(summary.RecentTimelineEntries).CategoryLabel);
    }

    [Fact]
    public async Task Summary_CountsTodayFromASameDayBaselineBeforeALateResetSnapshot()
    {
        using var app = new TestApp();
        app.AnswerHiscores(Player, Csv(attack: 151_000));
        using var provider = app.Build();
        var character = await SeedAsync(provider, (Day(14, 10), Csv(attack: 1_000)));
        // The reset snapshot's block starts at midnight, but it was taken at 11:00, after the
        // 10:00 baseline.
        await provider.GetRequiredService<IXpSnapshotStore>()
            .SaveAutomaticResetSnapshotAsync(character.Id, Day(14), Parse((Day(14, 11), Csv(attack: 151_000))));

        var summary = await provider.GetRequiredService<XpTrackingService>().GetSummaryAsync(character, Now);

        // Today counts from the earlier baseline: 151,000 - 1,000 = 150,000, rather than zero from
        // the reset snapshot that equals the live value.
        Assert.Equal(150_000, summary.PeriodGains[0].ExperienceGained);
        Assert.Equal(150_000, summary.SkillGains[0].TodayExperienceGained);
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound)]
    [InlineData(HttpStatusCode.InternalServerError)]
    public async Task Summary_FallsBackToTheNewestStoredSnapshotWhenTheHiscoresFail(HttpStatusCode status)
    {
        using var app = new TestApp();
        app.Responses[HiscoresPath] = () => TestApp.Text(string.Empty, status);
        using var provider = app.Build();
        var character = await SeedAsync(provider, (Day(13, 8), Csv(attack: 1_000)), (Day(14), Csv(attack: 3_000)));

        var summary = await provider.GetRequiredService<XpTrackingService>().GetSummaryAsync(character, Now);

        // With no live data, the newest stored snapshot stands in: Day(13) gained 2,000 and today
        // shows 0.
        Assert.Equal(3_000, summary.LatestSnapshot!.Skills[0].Experience);
        Assert.Equal([2_000L, 0], summary.DailyTrend.TakeLast(2).Select(point => point.Value));
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, false)]
    [InlineData(HttpStatusCode.NotFound, true)]
    public async Task Summary_StandsWhenTheAdventureLogFails(HttpStatusCode status, bool available)
    {
        using var app = new TestApp();
        app.AnswerHiscores(Player, Csv(attack: 1_500));
        app.Responses[FeedPath] = () => TestApp.Text(string.Empty, status);
        using var provider = app.Build();
        var character = await SeedAsync(provider, (Day(14), Csv(attack: 1_000)));

        var summary = await provider.GetRequiredService<XpTrackingService>().GetSummaryAsync(character, Now);

        // A 500 marks the log unavailable, while a 404 still counts as available with no entries;
        // the hiscores gain of 500 is unaffected either way.
        Assert.Equal(available, summary.IsAdventureLogAvailable);
        Assert.Empty(summary.RecentTimelineEntries);
        Assert.Equal(500, summary.PeriodGains[0].ExperienceGained);
    }

    [Fact]
    public async Task SkillAnalytics_CountsActiveDaysStreaksAndLevelUps()
    {
        using var app = new TestApp();
        app.AnswerHiscores(Player, Csv(attack: 13_230_000, magic: 112_000));
        using var provider = app.Build();
        // Attack reaches 99 by the 10th; Magic goes from 50 to 51 by the 12th.
        var character = await SeedAsync(provider,
            (Day(7, 12), Csv(attack: 13_000_000, magic: 105_000)),
            (Day(9), Csv(attack: 13_000_000, magic: 105_000)),
            (Day(10), Csv(attack: 13_100_000, magic: 105_000)),
            (Day(11), Csv(attack: 13_150_000, magic: 105_000)),
            (Day(12), Csv(attack: 13_150_000, magic: 105_000)),
            (Day(13), Csv(attack: 13_200_000, magic: 112_000)));
        var service = provider.GetRequiredService<XpTrackingService>();

        var attack = await service.GetSkillAnalyticsAsync(character, "Attack", SkillAnalyticsRange.SevenDays, Now, virtualLevelsEnabled: false);
        var overall = await service.GetSkillAnalyticsAsync(character, "Overall", SkillAnalyticsRange.All, Now, virtualLevelsEnabled: false);

        // The seven days end today: Day(9) +100,000, Day(10) +50,000, Day(12) +50,000 and today
        // +30,000 up to the live 13,230,000; days without a change give 0.
        Assert.Equal([0L, 100_000, 50_000, 0, 50_000, 0, 30_000], attack.DailyExperienceTrend.Select(point => point.Value));
        // 230,000 over four active days averages 57,500, and Day(9) with Day(10) form the longest
        // streak, two days.
        Assert.Equal((230_000L, 4, 57_500L, 2), (attack.SelectedRangeExperienceGained, attack.ActiveDays, attack.AverageExperiencePerActiveDay, attack.LongestActiveStreak));
        Assert.Equal(new GainChartPoint("Mar 9", 100_000), attack.BestDay);
        Assert.Equal(13_230_000, attack.CumulativeExperienceTrend[^1].Value);
        Assert.Equal(30_000, attack.PeriodComparison[0].Value);
        Assert.Equal(57_500, attack.GoalProjection!.AverageExperiencePerActiveDay);
        var levelUp = Assert.Single(attack.RecentMilestones);
        // The 99 crossing between Day(9) and Day(10) is a major milestone dated at the Day(10)
        // snapshot, carrying that step's 100,000.
        Assert.Equal((Day(10), "Attack", true, 100_000L), (levelUp.OccurredAt, levelUp.CategoryLabel, levelUp.IsMajor, levelUp.ExperienceGained));
        // Overall lists milestones newest first: Magic's minor level-up comes before Attack's 99.
        Assert.Equal([("Magic", false), ("Attack", true)], overall.RecentMilestones.Select(entry => (entry.CategoryLabel, entry.IsMajor)));
        Assert.True(overall.IsOverall);
        Assert.Null(overall.Progress);
        // The All range runs from the first snapshot's day, Day(7), through today, which is eight
        // days.
        Assert.Equal(8, overall.DailyExperienceTrend.Count);
    }

    private static async Task<RuneScapeCharacter> SeedAsync(IServiceProvider services, params (DateTimeOffset At, string Csv)[] history)
    {
        var profile = RuneGainsProfile.Create("Tester", Now);
        profile.TryAddCharacter(Player, Now);
        await services.GetRequiredService<IProfileStore>().SaveProfileAsync(profile);
        var store = services.GetRequiredService<IXpSnapshotStore>();
        var character = profile.Characters[0];
        await store.SaveBaselineSnapshotAsync(character.Id, Parse(history[0]));
        foreach (var entry in history.Skip(1))
        {
            await store.SaveAutomaticResetSnapshotAsync(character.Id, entry.At, Parse(entry));
        }

        return character;
    }

    /// <summary>
    /// The null-forgiving operator assumes that every Csv built here parses.
    /// </summary>
    private static PlayerSnapshot Parse((DateTimeOffset At, string Csv) entry) =>
        new HiscoresSnapshotParser().Parse(Player, entry.Csv, entry.At)!;

    private static string Csv(long attack, long strength = 0, long magic = 0, int rank = 1000) =>
        TestApp.HiscoresCsv(new Dictionary<string, long> { ["Attack"] = attack, ["Strength"] = strength, ["Magic"] = magic }, rank);

    /// <summary>
    /// These are days of one fixed month at midnight UTC unless an hour is given; Now is Day(14,
    /// 12).
    /// </summary>
    private static DateTimeOffset Day(int day, int hour = 0) => new(2025, 3, day, hour, 0, 0, TimeSpan.Zero);
}
