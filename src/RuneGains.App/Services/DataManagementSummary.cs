/*
 * Reports database path, existence, byte size, and snapshot and character counts.
 */
namespace RuneGains.App.Services;

public sealed record DataManagementSummary(
    string DatabasePath,
    string DatabaseDirectory,
    bool DatabaseExists,
    long DatabaseSizeBytes,
    int SnapshotCount,
    int CharactersWithSnapshotsCount);
