/*
 * Fetches a player's hiscore record as text and hands it, with the current UTC time, to
 * HiscoresSnapshotParser to build a snapshot. A blank name, a 404 or an empty body gives null, and
 * any other failing status throws.
 */
using System.Net;
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed class RuneScapeHiscoresClient(HttpClient httpClient, HiscoresSnapshotParser parser) : IRuneScapeHiscoresClient
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly HiscoresSnapshotParser _parser = parser;

    public async Task<PlayerSnapshot?> GetPlayerSnapshotAsync(string playerName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(playerName))
        {
            return null;
        }

        var normalizedPlayerName = playerName.Trim();
        var requestUri = $"m=hiscore/index_lite.ws?player={Uri.EscapeDataString(normalizedPlayerName)}";

        var response = await _httpClient.GetAsync(requestUri, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();

        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        // The trimmed name is passed on, and the snapshot's time is taken when the response
        // arrives, not when the request was sent.
        return _parser.Parse(normalizedPlayerName, responseBody, DateTimeOffset.UtcNow);
    }
}
