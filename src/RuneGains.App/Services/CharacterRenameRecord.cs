/*
 * Records one character rename: the character, its display name before and after, and when.
 */
namespace RuneGains.App.Services;

public sealed record CharacterRenameRecord(
    Guid CharacterId,
    string PreviousDisplayName,
    string NewDisplayName,
    DateTimeOffset RenamedAt);
