/*
 * Defines a way to load the rename records of one character by its id, with optional cancellation.
 */
namespace RuneGains.App.Services;

public interface ICharacterRenameStore
{
    Task<IReadOnlyList<CharacterRenameRecord>> LoadRenameHistoryAsync(
        Guid characterId,
        CancellationToken cancellationToken = default);
}
