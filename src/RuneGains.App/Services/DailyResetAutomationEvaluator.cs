/*
 * Decides whether a daily capture is due: XpResetSchedule gives the current daily reset start, and
 * a capture is due when none was recorded or the last one came before that start.
 */
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed class DailyResetAutomationEvaluator
{
    public DateTimeOffset GetCurrentResetStart(DateTimeOffset now)
    {
        return XpResetSchedule.GetCurrentResetStart(XpResetPeriod.Daily, now);
    }

    public bool ShouldCapture(
        DateTimeOffset now,
        DateTimeOffset? lastCapturedResetStart)
    {
        var currentResetStart = GetCurrentResetStart(now);
        return !lastCapturedResetStart.HasValue || lastCapturedResetStart.Value < currentResetStart;
    }
}
