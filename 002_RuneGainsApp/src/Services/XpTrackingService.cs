using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed class XpTrackingService
{
    public Task<XpTrackingSummary> GetSummaryAsync(RuneScapeCharacter character, DateTimeOffset now, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();

    public Task<SkillAnalyticsSummary> GetSkillAnalyticsAsync(RuneScapeCharacter character, string skillName, SkillAnalyticsRange range, DateTimeOffset now, bool virtualLevelsEnabled, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();
}
