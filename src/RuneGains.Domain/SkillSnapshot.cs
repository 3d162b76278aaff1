/*
 * One skill's row in a player lookup, with its rank, level and experience.
 */
namespace RuneGains.Domain.Models;

public sealed record SkillSnapshot(
    string SkillName,
    int Rank,
    int Level,
    long Experience);
