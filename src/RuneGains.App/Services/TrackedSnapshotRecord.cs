/*
 * One stored snapshot of a character, tagged with its kind and the start of its reset block.
 */
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed record TrackedSnapshotRecord(
    Guid CharacterId,
    TrackedSnapshotKind SnapshotKind,
    DateTimeOffset BlockStartUtc,
    PlayerSnapshot Snapshot);
