/*
 * The outcomes of adding a character: success or one of four failures.
 */
namespace RuneGains.Domain.Models;

public enum AddCharacterResult
{
    Added,
    CharacterLimitReached,
    DuplicateDisplayName,
    HiscoresUnavailable,
    SnapshotSaveFailed
}
