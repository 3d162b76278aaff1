/*
 * Caches hiscores snapshots per trimmed, case-insensitive player name for one minute, so repeated
 * lookups within that window skip the loader. On a miss, a per-name semaphore lets only one caller
 * run the loader at a time; others wait and then usually find the fresh entry. If loading throws
 * or yields null, the last cached snapshot is returned even when it has expired.
 */
using System.Collections.Concurrent;
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed class LiveHiscoresSnapshotCache
{
    /// <summary>
    /// An entry is fresh only while its age is strictly below this, so an entry cached at t is
    /// served at t+59s but reloaded at t+60s.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(1);

    private readonly ConcurrentDictionary<string, CacheEntry> entries;
    /// <summary>
    /// One single-slot semaphore per cache key, created on first miss and kept for later misses on
    /// the same name.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> gates;
    private readonly TimeProvider timeProvider;

    public LiveHiscoresSnapshotCache(TimeProvider timeProvider)
    {
        this.timeProvider = timeProvider;
        entries = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        gates = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<PlayerSnapshot?> GetSnapshotAsync(
        string playerName,
        Func<CancellationToken, Task<PlayerSnapshot?>> loader,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = NormalizePlayerName(playerName);
        var nowUtc = timeProvider.GetUtcNow();

        // Fast path without locking; a stale or absent entry falls through to the gated load.
        if (entries.TryGetValue(cacheKey, out var cachedEntry) && nowUtc - cachedEntry.CachedAtUtc < CacheLifetime)
        {
            return cachedEntry.Snapshot;
        }

        var gate = gates.GetOrAdd(cacheKey, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);

        try
        {
            // Time is re-read after the wait, and this value also becomes the entry's timestamp,
            // so the lifetime counts from before the load started.
            nowUtc = timeProvider.GetUtcNow();
            // Re-checks after acquiring the gate, because a caller that held it before may have
            // just stored a fresh entry.
            if (entries.TryGetValue(cacheKey, out cachedEntry) && nowUtc - cachedEntry.CachedAtUtc < CacheLifetime)
            {
                return cachedEntry.Snapshot;
            }

            try
            {
                var snapshot = await loader(cancellationToken);
                if (snapshot is not null)
                {
                    entries[cacheKey] = new CacheEntry(snapshot, nowUtc);
                }

                // A null load leaves any expired entry in place and returns it, or null if none
                // exists.
                return snapshot ?? cachedEntry?.Snapshot;
            }
            catch
            {
                // Any loader failure, cancellation included, is swallowed here and answered with
                // the stale snapshot or null.
                return cachedEntry?.Snapshot;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private static string NormalizePlayerName(string playerName)
    {
        return playerName.Trim();
    }

    private sealed record CacheEntry(PlayerSnapshot Snapshot, DateTimeOffset CachedAtUtc);
}
