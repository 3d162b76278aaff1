/*
 * Pairs a reset period with its next reset time and gained experience.
 */
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed record PeriodXpGain(
    XpResetPeriod Period,
    DateTimeOffset NextResetAt,
    long ExperienceGained);
