/*
 * Immutable records pairing text labels with whole-number values, grouped into named sequences.
 */
namespace RuneGains.App.Components.Charts;

public sealed record GainChartPoint(string Label, long Value);

public sealed record SkillTrendSeries(string SkillName, IReadOnlyList<GainChartPoint> Points);
