/*
 * Builds the dashboard summary, the graph data and the per-skill analytics for one character.
 * LoadHistoryAsync sorts the stored records, adds a live hiscores snapshot through the cache, and
 * wraps both in XpHistory. XpHistory then cuts reset windows with XpResetSchedule. Each Window
 * measures a gain as closing experience minus opening experience. The open window closes on the
 * latest snapshot, and closed windows close on the snapshot found at the next window's start. The
 * Adventurer's Log loads separately, and any failure other than cancellation only marks it
 * unavailable.
 */
using System.Globalization;
using RuneGains.App.Components.Charts;
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

/// <summary>
/// Gains per reset window, read from the stored snapshots and the live hiscores snapshot (or the
/// newest stored one when the hiscores can't be had).
/// </summary>
public sealed class XpTrackingService
{
    /// <summary>
    /// GetSummaryAsync matches this name with ordinal equality, while GetSkillAnalyticsAsync
    /// matches it case-insensitively.
    /// </summary>
    private const string OverallSkillName = "Overall";
    /// <summary>
    /// The number of daily windows behind the gain trends in the summary.
    /// </summary>
    private const int TrendDays = 30;
    /// <summary>
    /// The last seven daily windows set the pace for goal projections and for the summary's overall
    /// rank trend.
    /// </summary>
    private const int PaceDays = 7;
    /// <summary>
    /// The skill breakdown keeps the top six skills by today's gain.
    /// </summary>
    private const int BreakdownSkillCount = 6;

    /// <summary>
    /// Labels are matched by index to the order ComparisonWindows returns, so a new window needs a
    /// label at the same position.
    /// </summary>
    private static readonly string[] ComparisonLabels = ["Today", "Yesterday", "This week", "This month", "This year"];

    private readonly IXpSnapshotStore snapshotStore;
    private readonly LiveHiscoresSnapshotCache liveSnapshotCache;
    private readonly IRuneScapeHiscoresClient hiscoresClient;
    private readonly IRuneScapeAdventureLogClient adventureLogClient;

    public XpTrackingService(
        IXpSnapshotStore snapshotStore,
        LiveHiscoresSnapshotCache liveSnapshotCache,
        IRuneScapeHiscoresClient hiscoresClient,
        IRuneScapeAdventureLogClient adventureLogClient)
    {
        this.snapshotStore = snapshotStore;
        this.liveSnapshotCache = liveSnapshotCache;
        this.hiscoresClient = hiscoresClient;
        this.adventureLogClient = adventureLogClient;
    }

    /// <summary>
    /// Loads the history and then the log, one after the other; without any snapshot it returns the
    /// log alone.
    /// </summary>
    public async Task<XpTrackingSummary> GetSummaryAsync(RuneScapeCharacter character, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        var history = await LoadHistoryAsync(character, now, cancellationToken);
        var adventureLog = await LoadAdventureLogAsync(character.DisplayName, cancellationToken);
        var latest = history.Latest;
        if (latest is null)
        {
            return XpTrackingSummary.Empty with
            {
                RecentTimelineEntries = adventureLog.Entries,
                IsAdventureLogAvailable = adventureLog.IsAvailable
            };
        }

        // Thirty windows, oldest first, ending with today.
        var days = history.Days(TrendDays);
        var paceDays = days.TakeLast(PaceDays).ToArray();
        // Read by position below: 0 today, 1 yesterday, 2 week, 3 month, 4 year.
        var comparison = history.ComparisonWindows();

        // Breakdown points keep only skills with a positive gain today. Projections are built with
        // virtual levels off, and Graphs recomputes them for the current setting.
        return new XpTrackingSummary(
            latest,
            PeriodGains(history, OverallSkillName),
            GainTrend(days, OverallSkillName),
            RankTrend(paceDays, OverallSkillName),
            latest.Skills
                .Select(skill => new GainChartPoint(skill.SkillName, comparison[0].Gain(skill.SkillName)))
                .Where(point => point.Value > 0)
                .OrderByDescending(point => point.Value)
                .Take(BreakdownSkillCount)
                .ToArray(),
            latest.Skills.Select(skill => new SkillTrendSeries(skill.SkillName, GainTrend(days, skill.SkillName))).ToArray(),
            latest.OrderedStats.Select(stat => new SkillXpGainRow(
                stat.SkillName,
                stat.Level,
                stat.Experience,
                stat.Rank,
                comparison[0].RankGain(stat.SkillName),
                comparison[0].Gain(stat.SkillName),
                comparison[1].Gain(stat.SkillName),
                comparison[2].Gain(stat.SkillName),
                comparison[3].Gain(stat.SkillName),
                comparison[4].Gain(stat.SkillName))).ToArray(),
            latest.Skills.Select(skill => GoalProjection(skill, paceDays, virtualLevelsEnabled: false)).ToArray(),
            adventureLog.Entries,
            adventureLog.IsAvailable);
    }

    /// <summary>
    /// When the history is empty the result is an empty summary; otherwise the range sets the
    /// window count, and the projection always uses the last seven days.
    /// </summary>
    public async Task<SkillAnalyticsSummary> GetSkillAnalyticsAsync(RuneScapeCharacter character, string skillName, SkillAnalyticsRange range, DateTimeOffset now, bool virtualLevelsEnabled, CancellationToken cancellationToken = default)
    {
        // A case-insensitive match for Overall here, so "overall" also skips progress and
        // projection.
        var isOverall = string.Equals(skillName, OverallSkillName, StringComparison.OrdinalIgnoreCase);
        var history = await LoadHistoryAsync(character, now, cancellationToken);
        if (history.Latest is null)
        {
            return SkillAnalyticsSummary.Empty(skillName, SkillIconCatalog.GetSlug(skillName), isOverall);
        }

        // The all-time case counts from the first stored snapshot's day and is at least 1, so days
        // is never empty and days[0] and days[^1] below always exist.
        var days = history.Days(range switch
        {
            SkillAnalyticsRange.SevenDays => 7,
            SkillAnalyticsRange.ThirtyDays => 30,
            SkillAnalyticsRange.NinetyDays => 90,
            _ => history.DaysSinceFirstSnapshot()
        });
        // One gain per day, zeros included, in the same order as days.
        var dailyTrend = GainTrend(days, skillName);
        var gains = dailyTrend.Select(point => point.Value).ToArray();
        var latestStat = FindStat(history.Latest, skillName);
        var comparison = history.ComparisonWindows();

        // The range rank gain joins the first day's opening to the last day's closing; an opening
        // rank of 5,000 and a closing rank of 4,200 give 800.
        return new SkillAnalyticsSummary(
            skillName,
            SkillIconCatalog.GetSlug(skillName),
            isOverall,
            history.Latest,
            latestStat,
            isOverall || latestStat is null ? null : RuneScapeSkillLevelCalculator.GetProgress(skillName, latestStat.Experience, virtualLevelsEnabled),
            PeriodGains(history, skillName),
            gains.Sum(),
            (days[0] with { Closing = days[^1].Closing }).RankGain(skillName),
            gains.Count(gain => gain > 0),
            AveragePerActiveDay(gains),
            dailyTrend.Where(point => point.Value > 0).MaxBy(point => point.Value),
            LongestActiveStreak(gains),
            isOverall || latestStat is null ? null : GoalProjection(latestStat, history.Days(PaceDays), virtualLevelsEnabled),
            dailyTrend,
            days
                .Select(day => (day.Label, Stat: FindStat(day.Closing, skillName)))
                .Where(day => day.Stat is not null)
                .Select(day => new GainChartPoint(day.Label, day.Stat!.Experience))
                .ToArray(),
            RankTrend(days, skillName),
            comparison.Select((window, index) => new GainChartPoint(ComparisonLabels[index], window.Gain(skillName))).ToArray(),
            history.LevelUps(skillName, isOverall, days[0].Start, virtualLevelsEnabled));
    }

    /// <summary>
    /// Sorted by retrieval time; XpHistory's lookups rely on this order.
    /// </summary>
    private async Task<XpHistory> LoadHistoryAsync(RuneScapeCharacter character, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var snapshots = (await snapshotStore.LoadSnapshotsAsync(character.Id, cancellationToken))
            .OrderBy(record => record.Snapshot.RetrievedAt)
            .ToArray();
        // The cache is keyed by display name and calls the hiscores client only through this
        // delegate.
        var live = await liveSnapshotCache.GetSnapshotAsync(
            character.DisplayName,
            async token => await hiscoresClient.GetPlayerSnapshotAsync(character.DisplayName, token),
            cancellationToken);

        // Without a live snapshot the newest stored one stands in as the latest.
        return new XpHistory(snapshots, live ?? snapshots.LastOrDefault()?.Snapshot, now);
    }

    private async Task<AdventureLogLoadResult> LoadAdventureLogAsync(string playerName, CancellationToken cancellationToken)
    {
        try
        {
            // Only caller cancellation propagates; every other failure becomes Unavailable.
            return AdventureLogLoadResult.Available(await adventureLogClient.GetRecentActivitiesAsync(playerName, cancellationToken: cancellationToken));
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return AdventureLogLoadResult.Unavailable;
        }
    }

    /// <summary>
    /// One entry per XpResetPeriod value, each with the next reset time and the gain so far in the
    /// current window.
    /// </summary>
    private static IReadOnlyList<PeriodXpGain> PeriodGains(XpHistory history, string skillName)
    {
        return Enum.GetValues<XpResetPeriod>()
            .Select(period => new PeriodXpGain(
                period,
                XpResetSchedule.GetNextResetStart(period, history.Now),
                history.Current(period).Gain(skillName)))
            .ToArray();
    }

    /// <summary>
    /// One point per day, including days with no gain, so the chart's axis stays continuous.
    /// </summary>
    private static IReadOnlyList<GainChartPoint> GainTrend(IReadOnlyList<Window> days, string skillName)
    {
        return days.Select(day => new GainChartPoint(day.Label, day.Gain(skillName))).ToArray();
    }

    // The rank at each day's close; days without a ranked snapshot are left out.
    private static IReadOnlyList<GainChartPoint> RankTrend(IReadOnlyList<Window> days, string skillName)
    {
        return days
            .Select(day => new GainChartPoint(day.Label, FindStat(day.Closing, skillName)?.Rank ?? 0))
            .Where(point => point.Value > 0)
            .ToArray();
    }

    /// <summary>
    /// With gains of 10,000, 20,000 and 30,000 on three active days, the pace is 20,000, and
    /// 100,000 XP still to gain gives 5 days; a pace of zero gives null days.
    /// </summary>
    private static SkillGoalProjection GoalProjection(SkillSnapshot stat, IReadOnlyList<Window> paceDays, bool virtualLevelsEnabled)
    {
        var pace = AveragePerActiveDay(paceDays.Select(day => day.Gain(stat.SkillName)).ToArray());
        var progress = RuneScapeSkillLevelCalculator.GetProgress(stat.SkillName, stat.Experience, virtualLevelsEnabled);

        return new SkillGoalProjection(
            stat.SkillName,
            stat.Experience,
            progress.TargetExperience,
            progress.RemainingExperience,
            pace,
            pace > 0 ? (double)progress.RemainingExperience / pace : null);
    }

    /// <summary>
    /// Days with no gain are ignored, and integer division truncates: gains of 10, 0 and 21 give 31
    /// / 2 = 15.
    /// </summary>
    private static long AveragePerActiveDay(IReadOnlyList<long> gains)
    {
        var activeGains = gains.Where(gain => gain > 0).ToArray();
        return activeGains.Length == 0 ? 0 : activeGains.Sum() / activeGains.Length;
    }

    /// <summary>
    /// Counts consecutive positive days; 5, 3, 0, 2, 2, 2 gives 3.
    /// </summary>
    private static int LongestActiveStreak(IReadOnlyList<long> gains)
    {
        var longest = 0;
        var current = 0;
        foreach (var gain in gains)
        {
            current = gain > 0 ? current + 1 : 0;
            longest = Math.Max(longest, current);
        }

        return longest;
    }

    /// <summary>
    /// Searches OrderedStats case-insensitively, so Overall can be found too; a null snapshot gives
    /// null.
    /// </summary>
    private static SkillSnapshot? FindStat(PlayerSnapshot? snapshot, string skillName)
    {
        return snapshot?.OrderedStats.FirstOrDefault(stat => string.Equals(stat.SkillName, skillName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A reset window with the snapshot at its start and the one at its close (the live one for
    /// the open window).
    /// </summary>
    private sealed record Window(DateTimeOffset Start, PlayerSnapshot? Opening, PlayerSnapshot? Closing)
    {
        /// <summary>
        /// Invariant culture keeps the abbreviated month names the same on every machine.
        /// </summary>
        public string Label => Start.ToString("MMM d", CultureInfo.InvariantCulture);

        /// <summary>
        /// A stat missing on either side gives 0, and a drop is clamped to 0; 1,000,000 to
        /// 1,250,000 gives 250,000.
        /// </summary>
        public long Gain(string skillName)
        {
            var opening = FindStat(Opening, skillName);
            var closing = FindStat(Closing, skillName);
            if (opening is null || closing is null)
            {
                return 0;
            }

            return Math.Max(0, closing.Experience - opening.Experience);
        }

        // Positive when the rank improved; hiscores report an unranked stat as -1 or 0.
        public int RankGain(string skillName)
        {
            var opening = FindStat(Opening, skillName);
            var closing = FindStat(Closing, skillName);
            if (opening is null || closing is null || opening.Rank <= 0 || closing.Rank <= 0)
            {
                return 0;
            }

            // Lower ranks are better, so the opening rank minus the closing rank is positive when
            // the rank improved.
            return opening.Rank - closing.Rank;
        }
    }

    /// <summary>
    /// Holds the records in the order LoadHistoryAsync sorted them, together with the latest
    /// snapshot and the moment the windows are measured from.
    /// </summary>
    private sealed class XpHistory
    {
        private readonly IReadOnlyList<TrackedSnapshotRecord> snapshots;

        public XpHistory(IReadOnlyList<TrackedSnapshotRecord> snapshots, PlayerSnapshot? latest, DateTimeOffset now)
        {
            this.snapshots = snapshots;
            Latest = latest;
            Now = now;
        }

        public PlayerSnapshot? Latest { get; }

        public DateTimeOffset Now { get; }

        public Window Current(XpResetPeriod period)
        {
            return GetWindow(period, XpResetSchedule.GetCurrentResetStart(period, Now));
        }

        // Today, yesterday, this week, this month, this year.
        public IReadOnlyList<Window> ComparisonWindows()
        {
            // Yesterday is the daily window that starts one day before today's start.
            var today = Current(XpResetPeriod.Daily);
            return
            [
                today,
                GetWindow(XpResetPeriod.Daily, today.Start.AddDays(-1)),
                Current(XpResetPeriod.Weekly),
                Current(XpResetPeriod.Monthly),
                Current(XpResetPeriod.Yearly)
            ];
        }

        // The last daily windows, oldest first, ending with today.
        public IReadOnlyList<Window> Days(int count)
        {
            var today = XpResetSchedule.GetCurrentResetStart(XpResetPeriod.Daily, Now);
            // For a count of 3 the offsets are -2, -1 and 0: two days ago, yesterday and today.
            return Enumerable.Range(1 - count, count)
                .Select(offset => GetWindow(XpResetPeriod.Daily, today.AddDays(offset)))
                .ToArray();
        }

        public int DaysSinceFirstSnapshot()
        {
            if (snapshots.Count == 0)
            {
                return 1;
            }

            // The first record in retrieval order sets the first day.
            var firstDay = XpResetSchedule.GetCurrentResetStart(XpResetPeriod.Daily, snapshots[0].BlockStartUtc);
            // Counts both ends, so a first snapshot taken today gives 1.
            return Math.Max(1, (XpResetSchedule.GetCurrentResetStart(XpResetPeriod.Daily, Now) - firstDay).Days + 1);
        }

        // Level-ups between consecutive stored snapshots from the given time on, newest first.
        public IReadOnlyList<RecentTimelineEntry> LevelUps(string skillName, bool anySkill, DateTimeOffset from, bool virtualLevelsEnabled)
        {
            // Walks back from the last record and stops at index 1, since each record needs the
            // one before it, or at the first record whose block start is earlier than from.
            var levelUps = new List<RecentTimelineEntry>();
            for (var index = snapshots.Count - 1; index > 0 && snapshots[index].BlockStartUtc >= from; index--)
            {
                var record = snapshots[index];
                // When anySkill is set every skill is checked, which is how Overall analytics
                // lists level-ups in all skills.
                foreach (var after in record.Snapshot.Skills.Where(skill => anySkill || string.Equals(skill.SkillName, skillName, StringComparison.OrdinalIgnoreCase)))
                {
                    var before = FindStat(snapshots[index - 1].Snapshot, after.SkillName);
                    if (before is null)
                    {
                        continue;
                    }

                    // Both levels use the same virtual-level setting, so a rise past 99 counts
                    // only when that setting is on.
                    var oldLevel = RuneScapeSkillLevelCalculator.GetDisplayLevel(after.SkillName, before.Experience, virtualLevelsEnabled);
                    var newLevel = RuneScapeSkillLevelCalculator.GetDisplayLevel(after.SkillName, after.Experience, virtualLevelsEnabled);
                    if (newLevel <= oldLevel)
                    {
                        continue;
                    }

                    // Marked major when any level crossed is a major level; a jump from 98 to 100
                    // checks 99 and 100.
                    levelUps.Add(AdventureLogEntryCategorizer.CreateEntry(
                        record.BlockStartUtc,
                        $"Levelled up {after.SkillName}",
                        $"Reached level {newLevel}.",
                        after.Experience - before.Experience,
                        Enumerable.Range(oldLevel + 1, newLevel - oldLevel).Any(RuneScapeSkillLevelCalculator.IsMajorLevel)));
                }
            }

            return levelUps;
        }

        /// <summary>
        /// A window that ends after Now is still open and closes on Latest; otherwise it closes on
        /// the snapshot at the next window's start.
        /// </summary>
        private Window GetWindow(XpResetPeriod period, DateTimeOffset start)
        {
            var end = XpResetSchedule.GetNextResetStart(period, start);
            return new Window(start, SnapshotAtStart(period, start), end > Now ? Latest : SnapshotAtStart(period, end));
        }

        // The first snapshot taken in the window starting here, else the last one before it.
        private PlayerSnapshot? SnapshotAtStart(XpResetPeriod period, DateTimeOffset start)
        {
            // When no record falls in the window the last earlier one is used, and when there is
            // none at all the result is null, which makes the gain 0.
            var end = XpResetSchedule.GetNextResetStart(period, start);
            var record = snapshots.FirstOrDefault(snapshot => snapshot.BlockStartUtc >= start && snapshot.BlockStartUtc < end)
                ?? snapshots.LastOrDefault(snapshot => snapshot.BlockStartUtc < start);
            return record?.Snapshot;
        }
    }
}
