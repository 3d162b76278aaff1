/*
 * Immutable result of one player lookup: name, retrieval time, one overall row and the per-skill
 * rows.
 */
namespace RuneGains.Domain.Models;

public sealed record PlayerSnapshot(
    string PlayerName,
    DateTimeOffset RetrievedAt,
    SkillSnapshot Overall,
    IReadOnlyList<SkillSnapshot> Skills)
{
    /// <summary>
    /// Yields Overall first, then Skills in list order.
    /// </summary>
    public IEnumerable<SkillSnapshot> OrderedStats
    {
        get
        {
            yield return Overall;

            foreach (var skill in Skills)
            {
                yield return skill;
            }
        }
    }
}
