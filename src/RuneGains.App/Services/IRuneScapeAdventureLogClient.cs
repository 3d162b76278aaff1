/*
 * Contract for fetching a player's recent activities as timeline entries, 20 by default.
 */
namespace RuneGains.App.Services;

public interface IRuneScapeAdventureLogClient
{
    Task<IReadOnlyList<RecentTimelineEntry>> GetRecentActivitiesAsync(string playerName, int count = 20, CancellationToken cancellationToken = default);
}
