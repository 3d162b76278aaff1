/*
 * Holds one skill's current level, experience and rank, plus its gains per time window.
 */
namespace RuneGains.App.Services;

public sealed record SkillXpGainRow(
    string SkillName,
    int Level,
    long Experience,
    int Rank,
    int TodayRankGained,
    long TodayExperienceGained,
    long YesterdayExperienceGained,
    long WeekExperienceGained,
    long MonthExperienceGained,
    long YearExperienceGained);
