/*
 * Two immutable records carry analytics for one skill: the latest snapshot and progress, gains
 * over a selected range, activity statistics, chart series, recent milestones and an optional goal
 * projection.
 */
using RuneGains.App.Components.Charts;
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed record SkillAnalyticsSummary(
    string SkillName,
    string SkillSlug,
    bool IsOverall,
    PlayerSnapshot? LatestSnapshot,
    SkillSnapshot? LatestStat,
    SkillLevelProgress? Progress,
    IReadOnlyList<PeriodXpGain> PeriodGains,
    long SelectedRangeExperienceGained,
    int SelectedRangeRankGained,
    int ActiveDays,
    long AverageExperiencePerActiveDay,
    GainChartPoint? BestDay,
    int LongestActiveStreak,
    SkillGoalProjection? GoalProjection,
    IReadOnlyList<GainChartPoint> DailyExperienceTrend,
    IReadOnlyList<GainChartPoint> CumulativeExperienceTrend,
    IReadOnlyList<GainChartPoint> RankTrend,
    IReadOnlyList<GainChartPoint> PeriodComparison,
    IReadOnlyList<RecentTimelineEntry> RecentMilestones)
{
    /// <summary>
    /// Only the identity fields are set: snapshots, progress, best day and projection are null,
    /// counters are zero, and every list is a shared empty array, so callers can iterate the lists
    /// without null checks.
    /// </summary>
    public static SkillAnalyticsSummary Empty(string skillName, string skillSlug, bool isOverall)
    {
        return new SkillAnalyticsSummary(
            skillName,
            skillSlug,
            isOverall,
            null,
            null,
            null,
            Array.Empty<PeriodXpGain>(),
            0,
            0,
            0,
            0,
            null,
            0,
            null,
            Array.Empty<GainChartPoint>(),
            Array.Empty<GainChartPoint>(),
            Array.Empty<GainChartPoint>(),
            Array.Empty<GainChartPoint>(),
            Array.Empty<RecentTimelineEntry>());
    }
}

/// <summary>
/// EstimatedDays is nullable, so a projection can exist without a day estimate.
/// </summary>
public sealed record SkillGoalProjection(
    string SkillName,
    long Experience,
    long TargetExperience,
    long RemainingExperience,
    long AverageExperiencePerActiveDay,
    double? EstimatedDays);
