/*
 * Converts skill experience to levels, level thresholds and progress toward the next level. Each
 * skill follows one of two curves: Invention reads the fixed EliteExperienceByLevel table, and
 * every other skill uses a formula computed on each call. Level caps depend on the curve and, for
 * display and progress, on whether virtual levels are on. The real cap is 99, or 120 for Invention
 * and the skills in StandardLevel120Skills. Level lookups scan candidate levels upward and ask
 * GetExperienceForLevel for each threshold.
 */
namespace RuneGains.Domain.Models;

public sealed record SkillLevelProgress(
    int CurrentLevel,
    long CurrentLevelExperience,
    long TargetExperience,
    double Percent,
    long RemainingExperience);

public static class RuneScapeSkillLevelCalculator
{
    /// <summary>
    /// Total experience cap; GetProgress uses it as the target once a skill is at its maximum
    /// level.
    /// </summary>
    public const long MaximumExperience = 200_000_000;

    private const int MinimumLevel = 1;
    private const int StandardVirtualMaxLevel = 120;
    private const int StandardRealMaxLevel = 99;
    private const int EliteVirtualMaxLevel = 150;
    private const int EliteRealMaxLevel = 120;

    private static readonly HashSet<string> StandardLevel120Skills = new(StringComparer.OrdinalIgnoreCase)
    {
        "Dungeoneering",
        "Slayer",
        "Farming",
        "Herblore",
        "Archaeology",
        "Necromancy",
        "Thieving"
    };

    /// <summary>
    /// Cumulative experience needed for each Invention level, read at index level - 1 for levels 1
    /// through 150.
    /// </summary>
    private static readonly long[] EliteExperienceByLevel =
    [
        0L,
        830L,
        1861L,
        2902L,
        3980L,
        5126L,
        6380L,
        7787L,
        9400L,
        11275L,
        13605L,
        16372L,
        19656L,
        23546L,
        28134L,
        33520L,
        39809L,
        47109L,
        55535L,
        65209L,
        77190L,
        90811L,
        106221L,
        123573L,
        143025L,
        164742L,
        188893L,
        215651L,
        245196L,
        277713L,
        316311L,
        358547L,
        404634L,
        454796L,
        509259L,
        568254L,
        632019L,
        700797L,
        774834L,
        854383L,
        946227L,
        1044569L,
        1149696L,
        1261903L,
        1381488L,
        1508756L,
        1644015L,
        1787581L,
        1939773L,
        2100917L,
        2283490L,
        2476369L,
        2679917L,
        2894505L,
        3120508L,
        3358307L,
        3608290L,
        3870846L,
        4146374L,
        4435275L,
        4758122L,
        5096111L,
        5449685L,
        5819299L,
        6205407L,
        6608473L,
        7028964L,
        7467354L,
        7924122L,
        8399751L,
        8925664L,
        9472665L,
        10041285L,
        10632061L,
        11245538L,
        11882262L,
        12542789L,
        13227679L,
        13937496L,
        14672812L,
        15478994L,
        16313404L,
        17176661L,
        18069395L,
        18992239L,
        19945833L,
        20930821L,
        21947856L,
        22997593L,
        24080695L,
        25259906L,
        26475754L,
        27728955L,
        29020233L,
        30350318L,
        31719944L,
        33129852L,
        34580790L,
        36073511L,
        37608773L,
        39270442L,
        40978509L,
        42733789L,
        44537107L,
        46389292L,
        48291180L,
        50243611L,
        52247435L,
        54303504L,
        56412678L,
        58575824L,
        60793812L,
        63067521L,
        65397835L,
        67785643L,
        70231841L,
        72737330L,
        75303019L,
        77929820L,
        80618654L,
        83370445L,
        86186124L,
        89066630L,
        92012904L,
        95025896L,
        98106559L,
        101255855L,
        104474750L,
        107764216L,
        111125230L,
        114558777L,
        118065845L,
        121647430L,
        125304532L,
        129038159L,
        132849323L,
        136739041L,
        140708338L,
        144758242L,
        148889790L,
        153104021L,
        157401983L,
        161784728L,
        166253312L,
        170808801L,
        175452262L,
        180184770L,
        185007406L,
        189921255L,
        194927409L
    ];

    public static int GetVirtualLevel(string skillName, long experience)
    {
        // Always uses the virtual cap, whatever the caller's virtual-level setting, so it matches
        // GetDisplayLevel with virtualLevelsEnabled true.
        var maxLevel = IsEliteSkill(skillName) ? EliteVirtualMaxLevel : StandardVirtualMaxLevel;
        return GetLevelForExperience(skillName, experience, maxLevel);
    }

    public static int GetDisplayLevel(string skillName, long experience, bool virtualLevelsEnabled)
    {
        var maxLevel = virtualLevelsEnabled
            ? GetVirtualMaxLevel(skillName)
            : GetRealMaxLevel(skillName);

        return GetLevelForExperience(skillName, experience, maxLevel);
    }

    /// <summary>
    /// Returns the snapshot's overall level when no skills are listed. With virtual levels on, each
    /// skill's level is recomputed from its experience up to the virtual cap; otherwise the
    /// reported Level values are summed as given.
    /// </summary>
    public static int GetOverallLevel(PlayerSnapshot snapshot, bool virtualLevelsEnabled)
    {
        if (snapshot.Skills.Count == 0)
        {
            return snapshot.Overall.Level;
        }

        return snapshot.Skills.Sum(skill => virtualLevelsEnabled
            ? GetDisplayLevel(skill.SkillName, skill.Experience, virtualLevelsEnabled: true)
            : skill.Level);
    }

    /// <summary>
    /// True only for 99 and 120, the standard real and virtual caps.
    /// </summary>
    public static bool IsMajorLevel(int level) =>
        level is StandardRealMaxLevel or StandardVirtualMaxLevel;

    public static SkillLevelProgress GetProgress(
        string skillName,
        long experience,
        bool virtualLevelsEnabled)
    {
        var maxLevel = virtualLevelsEnabled
            ? GetVirtualMaxLevel(skillName)
            : GetRealMaxLevel(skillName);
        var currentLevel = GetLevelForExperience(skillName, experience, maxLevel);
        var currentLevelExperience = GetExperienceForLevel(skillName, currentLevel);
        var targetExperience = currentLevel >= maxLevel
            ? MaximumExperience
            : GetExperienceForLevel(skillName, currentLevel + 1);
        // Example for a non-elite skill outside the 120 set, with virtual levels off and 100
        // experience: level 2 spans 83 to 174, so range is 91 and percent is 17 * 100 / 91 ≈ 18.7.
        // Clamping keeps percent between 0 and 100, and range is at least 1 so an empty span
        // cannot divide by zero.
        var clampedExperience = Math.Clamp(experience, currentLevelExperience, targetExperience);
        var range = Math.Max(1, targetExperience - currentLevelExperience);
        var percent = Math.Clamp(
            (clampedExperience - currentLevelExperience) * 100d / range,
            0,
            100);

        // Remaining experience is floored at 0 when experience is already past the target.
        return new SkillLevelProgress(
            currentLevel,
            currentLevelExperience,
            targetExperience,
            percent,
            Math.Max(0, targetExperience - experience));
    }

    public static long GetExperienceForLevel(string skillName, int level)
    {
        var maxLevel = IsEliteSkill(skillName) ? EliteVirtualMaxLevel : StandardVirtualMaxLevel;
        // Out-of-range levels are clamped. Level 0 returns 0 experience, and any level above the
        // curve's cap (150 elite, 120 otherwise) returns the cap's threshold.
        var normalizedLevel = Math.Clamp(level, MinimumLevel, maxLevel);

        return IsEliteSkill(skillName)
            ? EliteExperienceByLevel[normalizedLevel - 1]
            : CalculateStandardExperienceForLevel(normalizedLevel);
    }

    /// <summary>
    /// Invention is the only skill on the elite curve, and the match ignores case.
    /// </summary>
    public static bool IsEliteSkill(string skillName) =>
        string.Equals(skillName, "Invention", StringComparison.OrdinalIgnoreCase);

    private static int GetRealMaxLevel(string skillName)
    {
        if (IsEliteSkill(skillName))
        {
            return EliteRealMaxLevel;
        }

        // Non-elite skills in the 120 set use the standard virtual cap as their real cap.
        return StandardLevel120Skills.Contains(skillName)
            ? StandardVirtualMaxLevel
            : StandardRealMaxLevel;
    }

    private static int GetVirtualMaxLevel(string skillName) =>
        IsEliteSkill(skillName) ? EliteVirtualMaxLevel : StandardVirtualMaxLevel;

    private static int GetLevelForExperience(
        string skillName,
        long experience,
        int maxLevel)
    {
        var level = MinimumLevel;
        // Returns the highest level whose threshold is at most the experience, stopping at the
        // first higher threshold. Experience below level 2's threshold, including negative values,
        // gives 1. For example, on the standard curve 83 experience reaches level 2 (threshold 83)
        // but stops before level 3 (174).
        for (var candidateLevel = MinimumLevel + 1; candidateLevel <= maxLevel; candidateLevel++)
        {
            if (experience < GetExperienceForLevel(skillName, candidateLevel))
            {
                break;
            }

            level = candidateLevel;
        }

        return level;
    }

    private static long CalculateStandardExperienceForLevel(int level)
    {
        var points = 0;

        // Sums floor(n + 300 * 2^(n/7)) for n from 1 to level - 1, then divides by 4 and floors.
        // Level 1 returns 0. Level 2 adds floor(1 + 331.2) = 332, giving floor(332 / 4) = 83.
        for (var currentLevel = MinimumLevel; currentLevel < level; currentLevel++)
        {
            points += (int)Math.Floor(currentLevel + 300 * Math.Pow(2, currentLevel / 7d));
        }

        return (long)Math.Floor(points / 4d);
    }
}
