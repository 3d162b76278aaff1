/*
 * Wraps a rename result with optional experience and snapshot times, which default to zero and
 * null when omitted.
 */
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed record CharacterRenameResponse(
    RenameCharacterResult Result,
    long OverallExperienceGained = 0,
    DateTimeOffset? LatestSnapshotRetrievedAt = null,
    DateTimeOffset? VerifiedSnapshotRetrievedAt = null);
