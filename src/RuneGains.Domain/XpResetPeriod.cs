/*
 * The periods an XP reset schedule can follow, from daily to yearly.
 */
namespace RuneGains.Domain.Models;

public enum XpResetPeriod
{
    Daily,
    Weekly,
    Monthly,
    Yearly
}
