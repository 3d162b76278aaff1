/*
 * Fetches a player's adventurer's log RSS feed and turns its items into timeline entries, newest
 * first, capped at twenty. GetRecentActivitiesAsync does the request and the filtering.
 * ReadElementValue and TryParseRssDate drop items that lack a usable title or date.
 * IsMajorActivity flags milestone items by matching phrases. A blank name or a 404 gives an empty
 * list, while other failing statuses throw.
 */
using System.Globalization;
using System.Net;
using System.Xml.Linq;

namespace RuneGains.App.Services;

public sealed class RuneScapeAdventureLogClient(HttpClient httpClient) : IRuneScapeAdventureLogClient
{
    private const int DefaultActivityCount = 20;

    private readonly HttpClient _httpClient = httpClient;

    public async Task<IReadOnlyList<RecentTimelineEntry>> GetRecentActivitiesAsync(
        string playerName,
        int count = DefaultActivityCount,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(playerName))
        {
            return [];
        }

        var normalizedPlayerName = playerName.Trim();
        // The count is kept between one and the default, so 50 becomes 20 and 0 or a negative
        // value becomes 1.
        var activityCount = Math.Clamp(count, 1, DefaultActivityCount);
        // The relative path resolves against the client's base address, and escaping keeps spaces
        // and other symbols in names intact.
        var requestUri = $"m=adventurers-log/rssfeed?searchName={Uri.EscapeDataString(normalizedPlayerName)}";

        var response = await _httpClient.GetAsync(requestUri, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return [];
        }

        response.EnsureSuccessStatusCode();

        await using var content = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Malformed XML makes Load throw, so one bad feed ends the whole call instead of returning
        // partial entries.
        var feed = XDocument.Load(content);
        var entries = new List<RecentTimelineEntry>();

        // Descendants matches item elements at any depth, not only directly under the channel.
        foreach (var item in feed.Descendants("item"))
        {
            var title = ReadElementValue(item, "title");
            var description = ReadElementValue(item, "description");
            var pubDateText = ReadElementValue(item, "pubDate");

            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(pubDateText))
            {
                continue;
            }

            if (!TryParseRssDate(pubDateText, out var occurredAt))
            {
                continue;
            }

            var summary = description ?? string.Empty;
            var isMajorActivity = IsMajorActivity(title, summary);
            var entry = AdventureLogEntryCategorizer.CreateEntry(
                occurredAt,
                title,
                summary,
                0,
                isMajorActivity);

            entries.Add(entry);
        }

        // Sorting comes before Take, so the newest entries survive the cap whatever order the feed
        // lists them in.
        return entries
            .OrderByDescending(entry => entry.OccurredAt)
            .Take(activityCount)
            .ToArray();
    }

    private static string? ReadElementValue(XElement parent, string elementName)
    {
        // An element that is missing, empty or only whitespace all come back as null.
        var value = parent.Element(elementName)?.Value.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static bool TryParseRssDate(string value, out DateTimeOffset result)
    {
        // The "r" pattern only accepts the RFC 1123 form ending in "GMT". A date with a numeric
        // offset such as "+0000" fails, and its item is skipped.
        if (DateTimeOffset.TryParseExact(
            value,
            "r",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out result))
        {
            // The result is normalised to offset zero, so sorting and display compare on UTC.
            result = result.ToUniversalTime();
            return true;
        }

        result = default;
        return false;
    }

    private static bool IsMajorActivity(string text, string details)
    {
        // Title and description are searched as one string, so a phrase like "level 99" in either
        // one marks the entry as major.
        var combined = $"{text} {details}";

        return combined.Contains("200000000XP", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("200,000,000 XP", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("level 99", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("level 120", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("max cape", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("completionist cape", StringComparison.OrdinalIgnoreCase);
    }
}
