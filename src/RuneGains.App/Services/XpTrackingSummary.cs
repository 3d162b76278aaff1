/*
 * Immutable result bundling the latest player snapshot with period gains, chart series, per-skill
 * rows, goal projections and recent timeline entries for display. IsAdventureLogAvailable defaults
 * to true when omitted.
 */
using RuneGains.App.Components.Charts;
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed record XpTrackingSummary(
    PlayerSnapshot? LatestSnapshot,
    IReadOnlyList<PeriodXpGain> PeriodGains,
    IReadOnlyList<GainChartPoint> DailyTrend,
    IReadOnlyList<GainChartPoint> OverallRankTrend,
    IReadOnlyList<GainChartPoint> SkillBreakdown,
    IReadOnlyList<SkillTrendSeries> AllSkillTrends,
    IReadOnlyList<SkillXpGainRow> SkillGains,
    IReadOnlyList<SkillGoalProjection> SkillGoalProjections,
    IReadOnlyList<RecentTimelineEntry> RecentTimelineEntries,
    bool IsAdventureLogAvailable = true)
{
    /// <summary>
    /// Shared instance with a null snapshot and empty arrays, so consumers can iterate every list
    /// without null checks. IsAdventureLogAvailable keeps its default of true.
    /// </summary>
    public static XpTrackingSummary Empty { get; } = new(
        LatestSnapshot: null,
        PeriodGains: Array.Empty<PeriodXpGain>(),
        DailyTrend: Array.Empty<GainChartPoint>(),
        OverallRankTrend: Array.Empty<GainChartPoint>(),
        SkillBreakdown: Array.Empty<GainChartPoint>(),
        AllSkillTrends: Array.Empty<SkillTrendSeries>(),
        SkillGains: Array.Empty<SkillXpGainRow>(),
        SkillGoalProjections: Array.Empty<SkillGoalProjection>(),
        RecentTimelineEntries: Array.Empty<RecentTimelineEntry>());
}
