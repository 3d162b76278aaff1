/*
 * Computes the UTC start of the current and next XP reset window for a period; the next start is
 * the current start moved forward one period, and weekly windows begin on Wednesday.
 */
namespace RuneGains.Domain.Models;

public static class XpResetSchedule
{
    public static DateTimeOffset GetCurrentResetStart(XpResetPeriod period, DateTimeOffset now)
    {
        // Converting to UTC before taking the date makes every boundary a UTC midnight, whatever
        // the caller's offset.
        var utcDate = now.ToUniversalTime().Date;

        return period switch
        {
            XpResetPeriod.Daily => new DateTimeOffset(utcDate, TimeSpan.Zero),
            XpResetPeriod.Weekly => GetWeeklyResetStart(utcDate),
            XpResetPeriod.Monthly => new DateTimeOffset(utcDate.Year, utcDate.Month, 1, 0, 0, 0, TimeSpan.Zero),
            XpResetPeriod.Yearly => new DateTimeOffset(utcDate.Year, 1, 1, 0, 0, 0, TimeSpan.Zero),
            _ => throw new ArgumentOutOfRangeException(nameof(period), period, "Unknown XP reset period.")
        };
    }

    public static DateTimeOffset GetNextResetStart(XpResetPeriod period, DateTimeOffset now)
    {
        var current = GetCurrentResetStart(period, now);

        return period switch
        {
            XpResetPeriod.Daily => current.AddDays(1),
            XpResetPeriod.Weekly => current.AddDays(7),
            XpResetPeriod.Monthly => current.AddMonths(1),
            XpResetPeriod.Yearly => current.AddYears(1),
            _ => throw new ArgumentOutOfRangeException(nameof(period), period, "Unknown XP reset period.")
        };
    }

    private static DateTimeOffset GetWeeklyResetStart(DateTime utcDate)
    {
        // Adding 7 before the modulo keeps the result in 0 to 6; a Monday gives (1 - 3 + 7) % 7 =
        // 5, so the week began five days earlier, on Wednesday.
        var daysSinceWednesday = (((int)utcDate.DayOfWeek - (int)DayOfWeek.Wednesday) + 7) % 7;
        return new DateTimeOffset(utcDate.AddDays(-daysSinceWednesday), TimeSpan.Zero);
    }
}
