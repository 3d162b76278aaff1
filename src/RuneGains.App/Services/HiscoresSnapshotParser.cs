/*
 * Turns a raw hiscores text payload into a PlayerSnapshot by splitting it into lines, reading the
 * first row as the overall totals and then mapping the following rows to SkillNames by position.
 * Each row is parsed by ParseSkill as comma-separated rank, level and experience. Any short
 * payload or malformed row makes the whole parse return null rather than a partial snapshot, and
 * rows beyond the last skill are ignored.
 */
using System.Globalization;

using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

/// <summary>
/// Parses raw RuneScape hiscores payloads into snapshot models.
/// </summary>
public sealed class HiscoresSnapshotParser
{
    /// <summary>
    /// The RuneScape skill ordering included in the hiscores web payload.
    /// </summary>
    public static readonly IReadOnlyList<string> SkillNames =
    [
        "Attack",
        "Defence",
        "Strength",
        "Constitution",
        "Ranged",
        "Prayer",
        "Magic",
        "Cooking",
        "Woodcutting",
        "Fletching",
        "Fishing",
        "Firemaking",
        "Crafting",
        "Smithing",
        "Mining",
        "Herblore",
        "Agility",
        "Thieving",
        "Slayer",
        "Farming",
        "Runecrafting",
        "Hunter",
        "Construction",
        "Summoning",
        "Dungeoneering",
        "Divination",
        "Invention",
        "Archaeology",
        "Necromancy"
    ];

    /// <summary>
    /// Parses a raw payload into a player snapshot.
    /// </summary>
    public PlayerSnapshot? Parse(
        string playerName,
        string payload,
        DateTimeOffset retrievedAt)
    {
        if (string.IsNullOrWhiteSpace(playerName)
            || string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF and LF endings alike;
        // blank lines are dropped, so row positions count only non-empty lines.
        var lines = payload
            .Split(
                ['\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // One overall row plus one per skill is required: with 29 names, at least 30 lines.
        if (lines.Length < SkillNames.Count + 1)
        {
            return null;
        }

        var overall = ParseSkill("Overall", lines[0]);
        if (overall is null)
        {
            return null;
        }

        var skills = new List<SkillSnapshot>(SkillNames.Count);

        for (var index = 0; index < SkillNames.Count; index++)
        {
            var skill = ParseSkill(SkillNames[index], lines[index + 1]);
            if (skill is null)
            {
                return null;
            }

            skills.Add(skill);
        }

        return new PlayerSnapshot(
            PlayerName: playerName.Trim(),
            RetrievedAt: retrievedAt,
            Overall: overall,
            Skills: skills);
    }

    private static SkillSnapshot? ParseSkill(
        string skillName,
        string row)
    {
        // Fields after the third are ignored; "12,99,13034431" yields rank 12, level 99,
        // experience 13034431.
        var parts = row.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length < 3)
        {
            return null;
        }

        // Invariant culture keeps parsing independent of the machine locale, and
        // NumberStyles.Integer accepts a leading sign, so "-1" parses.
        if (!int.TryParse(
                parts[0],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var rank))
        {
            return null;
        }

        if (!int.TryParse(
                parts[1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var level))
        {
            return null;
        }

        // Experience is parsed as long, so values above int.MaxValue are accepted.
        if (!long.TryParse(
                parts[2],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var experience))
        {
            return null;
        }

        return new SkillSnapshot(
            SkillName: skillName,
            Rank: rank,
            Level: level,
            Experience: experience);
    }
}
