/*
 * Lists the outcomes a character rename can report, each with an explicit numeric value.
 */
namespace RuneGains.Domain.Models;

public enum RenameCharacterResult
{
    /// <summary>
    /// Because it is zero, Renamed is also the default value of an unassigned result.
    /// </summary>
    Renamed = 0,
    CharacterNotFound = 1,
    DuplicateDisplayName = 2,
    InvalidDisplayName = 3,
    MissingSnapshot = 4,
    HiscoresUnavailable = 5,
    VerificationFailed = 6,
    LargeExperienceGainRequiresConfirmation = 7,
    PersistenceFailed = 8
}
