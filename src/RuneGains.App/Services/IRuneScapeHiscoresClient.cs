/*
 * Contract for looking up a player's snapshot by name; the result can be null.
 */
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public interface IRuneScapeHiscoresClient
{
    Task<PlayerSnapshot?> GetPlayerSnapshotAsync(string playerName, CancellationToken cancellationToken = default);
}
