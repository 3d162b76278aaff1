/*
 * Pairs loaded timeline entries with an availability flag. Unavailable is one shared instance with
 * no entries and IsAvailable false.
 */
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed record AdventureLogLoadResult(
    IReadOnlyList<RecentTimelineEntry> Entries,
    bool IsAvailable)
{
    public static AdventureLogLoadResult Unavailable { get; } = new([], false);

    public static AdventureLogLoadResult Available(IReadOnlyList<RecentTimelineEntry> entries)
    {
        return new AdventureLogLoadResult(entries, true);
    }
}
