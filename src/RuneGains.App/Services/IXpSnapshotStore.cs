/*
 * A store for per-character PlayerSnapshot history, which records baseline snapshots and automatic
 * snapshots taken at the start of a reset block. The bulk save takes many characters for one block
 * and returns a count. XpTrackingService reads the whole history through LoadSnapshotsAsync.
 */
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public interface IXpSnapshotStore
{
    Task SaveBaselineSnapshotAsync(Guid characterId, PlayerSnapshot snapshot, CancellationToken cancellationToken = default);

    Task<bool> SaveAutomaticResetSnapshotAsync(Guid characterId, DateTimeOffset resetBlockStartUtc, PlayerSnapshot snapshot, CancellationToken cancellationToken = default);

    Task<int> SaveAutomaticResetSnapshotsAsync(
        IReadOnlyList<(Guid CharacterId, PlayerSnapshot Snapshot)> snapshots,
        DateTimeOffset resetBlockStartUtc,
        CancellationToken cancellationToken = default);

    Task<bool> HasAutomaticResetSnapshotAsync(Guid characterId, DateTimeOffset resetBlockStartUtc, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TrackedSnapshotRecord>> LoadSnapshotsAsync(Guid characterId, CancellationToken cancellationToken = default);

    Task<TrackedSnapshotRecord?> LoadLatestSnapshotAsync(Guid characterId, CancellationToken cancellationToken = default);
}
